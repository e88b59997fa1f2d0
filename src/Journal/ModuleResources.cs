using System.IO;
using System.Reflection;

namespace PRIRONOR.Journal;

/// <summary>
/// Resolves this module's embedded files under the prefixed
/// <c>MT.Journal/</c> path.
/// </summary>
internal static class ModuleResources
{
    /// <summary>
    /// The trailing slash is part of the prefix, so names are given without it.
    /// </summary>
    internal const string Prefix = "MT.Journal/";

    internal static Stream Open(Assembly assembly, string name)
        => PRIRONOR.Embedded.Assets.Open(assembly, name, Prefix);

    internal static string[] Names(Assembly assembly)
        => PRIRONOR.Embedded.Assets.Names(assembly, Prefix);
}
