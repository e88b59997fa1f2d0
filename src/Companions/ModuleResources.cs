using System.IO;
using System.Reflection;

namespace PRIRONOR.Companions
{
    // Resources embutidos deste módulo, lidos sob o prefixo próprio do assembly.
    internal static class ModuleResources
    {
        /// <summary>
        /// The trailing slash separates this module's resources from other assemblies that use the
        /// same reader.
        /// </summary>
        internal const string Prefix = "MT.Companions/";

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
