namespace PRIRONOR.Guild.Teleport;

using System.IO;
using System.Reflection;

/// <summary>Opens only this plugin's manifest resources.</summary>
internal static class ModuleResources
{
    /// <summary>
    /// The trailing slash is part of the prefix, so "MT.Guild.Teleport/a.png" is opened as "a.png".
    /// </summary>
    internal const string Prefix = "MT.Guild.Teleport/";

    /// <summary>Opens a named embedded resource.</summary>
    internal static Stream Open(Assembly assembly, string name)
    {
        return Embedded.ManifestResources.Open(assembly, name, Prefix);
    }

    /// <summary>Lists unqualified names of this plugin's embedded resources.</summary>
    internal static string[] Names(Assembly assembly)
    {
        return Embedded.ManifestResources.Names(assembly, Prefix);
    }
}
