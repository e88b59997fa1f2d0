/*
 * Scopes the shared embedded-resource helper to this module by passing the "MT.Dialogue/" prefix
 * to every lookup and listing.
 */
using System.IO;
using System.Reflection;

namespace PRIRONOR.Dialogue
{
    using PRIRONOR.Embedded;

    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Dialogue/";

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
