/*
 * Binds the "MT.Touki/" prefix to the shared lookup, so names are looked up under that prefix
 * first and then by their bare names.
 */
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;

namespace PRIRONOR.Touki
{
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Touki/";

        internal static Stream Open(Assembly assembly, string name)
        {
            return EmbeddedResources.Open(assembly, name, Prefix);
        }

        internal static string[] Names(Assembly assembly)
        {
            return EmbeddedResources.Names(assembly, Prefix);
        }
    }
}
