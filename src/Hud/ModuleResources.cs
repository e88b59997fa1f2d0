/*
 * Opens and lists an assembly's embedded resources under this module's fixed name prefix, using
 * the shared embedded-resource helper.
 */
using System.IO;
using System.Reflection;

namespace PRIRONOR.Hud;

internal static class ModuleResources
{
    internal const string Prefix = "MT.Hud/";

    internal static Stream? Open(Assembly assembly, string name) => Embedded.EmbeddedResources.Open(assembly, name, Prefix);

    internal static string[] Names(Assembly assembly) => Embedded.EmbeddedResources.Names(assembly, Prefix);
}
