using System.IO;
using System.Reflection;

namespace PRIRONOR.Eyes
{
    /// <summary>
    /// This module's embedded files, looked up under its own prefix first, then bare.
    /// </summary>
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Eyes/";

        internal static Stream Open(Assembly assembly, string name)
        {
            return Embedded.Resources.Open(assembly, name, Prefix);
        }
    }
}
