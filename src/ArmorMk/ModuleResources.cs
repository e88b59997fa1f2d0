/*
 * Routes embedded-resource lookups for the ArmorMk module through EmbeddedResources under its
 * module prefix, so prefixed names are tried first.
 */
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;

namespace PRIRONOR.ArmorMk
{
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.ArmorMk/";
        internal static Stream Open(Assembly assembly, string name) => EmbeddedResources.Open(assembly, name, Prefix);
        internal static string[] Names(Assembly assembly) => EmbeddedResources.Names(assembly, Prefix);
    }
}
