/*
 * Gives the SevenPowers Trade module prefixed access to its embedded resources, leaving fallback
 * and de-duplication to EmbeddedResources.
 */
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;

namespace PRIRONOR.SevenPowers.Trade
{
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.SevenPowers.Trade/";
        internal static Stream Open(Assembly assembly, string name) => EmbeddedResources.Open(assembly, name, Prefix);
        internal static string[] Names(Assembly assembly) => EmbeddedResources.Names(assembly, Prefix);
    }
}
