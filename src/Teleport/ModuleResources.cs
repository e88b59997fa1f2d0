using System.IO;
using System.Reflection;

namespace PRIRONOR.Teleport
{
    internal static class ModuleResources
    {
        /// <summary>
        /// Trailing slash matches the folder separator that Strip removes.
        /// </summary>
        internal const string Prefix = "MT.Teleport/";

        /// <summary>The stream of a resource, by its .Embedded file path.</summary>
        internal static Stream Open(Assembly assembly, string name) => PRIRONOR.Embedded.ModuleResources.Open(assembly, name, Prefix);

        /// <summary>Embedded resource names, accepting renamed archives and stripping this prefix.</summary>
        internal static string[] Names(Assembly assembly) => PRIRONOR.Embedded.ModuleResources.Names(assembly, Prefix);
    }
}
