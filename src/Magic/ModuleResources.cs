/*
 * Opens and lists the assembly's embedded magic assets by passing a fixed name prefix to the
 * shared embedded-resource helper.
 */
using System.IO;
using System.Reflection;

namespace PRIRONOR.Magic;

/// <summary>Flat embedded magic assets shared by the character-effect code.</summary>
internal static class ModuleResources
{
    internal const string Prefix = "PRIRONOR.Magic/";

    internal static Stream Open(Assembly assembly, string name) => PRIRONOR.Embedded.EmbeddedResources.Open(assembly, name, Prefix);

    internal static string[] Names(Assembly assembly) => PRIRONOR.Embedded.EmbeddedResources.Names(assembly, Prefix);
}
