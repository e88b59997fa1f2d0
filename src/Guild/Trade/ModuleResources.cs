/*
 * Scopes embedded resource lookups to this module by passing its prefix to ResourceLookup. Names
 * that are absent under the prefix still resolve through bare or stripped names.
 */
using System.IO;
using PRIRONOR.Embedded;
using System.Reflection;

namespace PRIRONOR.Guild.Trade
{
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Guild.Trade/";

        internal static Stream Open(Assembly assembly, string name)
        {
            return Embedded.ResourceLookup.Open(assembly, name, Prefix);
        }

        internal static string[] Names(Assembly assembly)
        {
            return Embedded.ResourceLookup.Names(assembly, Prefix);
        }
    }
}
