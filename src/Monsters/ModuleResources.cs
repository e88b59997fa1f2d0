/*
 * Opens and lists an assembly's embedded resources under the module prefix by handing both calls
 * to the shared embedded-resource helper.
 */
using System.IO;
using System.Reflection;

namespace PRIRONOR.Monsters
{
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Monsters/";

        internal static Stream Open(Assembly assembly, string name)
        {
            return Embedded.EmbeddedResources.Open(assembly, name, Prefix);
        }

        internal static string[] Names(Assembly assembly)
        {
            return Embedded.EmbeddedResources.Names(assembly, Prefix);
        }
    }
}
