/*
 * Opens and lists an assembly's embedded resources through the shared helper, passing this
 * module's prefix on both calls.
 */
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;

namespace PRIRONOR.Trade
{
    internal static class ModuleResources
    {
        /// <summary>
        /// Open and Names both pass this value, so changing it affects both together.
        /// </summary>
        internal const string Prefix = "PRIRONOR.Trade/";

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
