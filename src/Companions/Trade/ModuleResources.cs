/*
 * Opens and lists this module's embedded resources through the shared lookup, scoped by its own
 * namespace prefix.
 */
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;

namespace PRIRONOR.Companions.Trade
{
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Companions.Trade/";
        internal static Stream Open(Assembly assembly, string name) { return Resources.Open(assembly, name, Prefix); }
        internal static string[] Names(Assembly assembly) { return Resources.Names(assembly, Prefix); }
    }
}
