// Stand-in for Jotunn's extension methods (Jotunn.Extensions): the project imports the namespace but calls none of them.
namespace Jotunn.Extensions
{
    public static partial class GameObjectExtension { }
}
