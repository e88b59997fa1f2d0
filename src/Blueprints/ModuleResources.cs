/*
 * Sends blueprint lookups to EmbeddedResources with the "PRIRONOR.Blueprints/" prefix, so Open
 * tries the prefixed name first and Names lists blueprints with that prefix removed.
 */
using System.IO;
using PRIRONOR.Embedded;
using System.Reflection;

namespace PRIRONOR.Blueprints
{
    /// <summary>Reads embedded blueprint resources by name.</summary>
    internal static class ModuleResources
    {
        internal const string Prefix = "PRIRONOR.Blueprints/";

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
