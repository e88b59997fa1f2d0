/*
 * Forwards resource opening and listing to the shared embedded-resource helpers, always passing
 * the fixed Guild prefix along with the caller's assembly and, for opening, the resource name.
 */
namespace PRIRONOR.Guild
{
    using System.IO;
    using System.Reflection;

    // Opens embedded resources under the Guild module's prefix.
    internal static class ModuleResources
    {
        internal const string Prefix = "PRIRONOR.Guild/";

        internal static Stream Open(Assembly assembly, string name) =>
            Embedded.EmbeddedResources.Open(assembly, name, Prefix);

        internal static string[] Names(Assembly assembly) =>
            Embedded.EmbeddedResources.Names(assembly, Prefix);
    }
}
