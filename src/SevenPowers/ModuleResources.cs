/*
 * Binds the shared manifest lookups to the "PRIRONOR.SevenPowers/" head. Callers here pass bare
 * names such as "a.png", and listings come back with that head removed.
 */
using System.IO;
using System.Reflection;
using PRIRONOR.Embedded;

namespace PRIRONOR.SevenPowers
{
  internal static class ModuleResources
  {
    internal const string Prefix = "PRIRONOR.SevenPowers/";

    internal static Stream Open(Assembly assembly, string name)
    {
      return ManifestResources.Open(assembly, name, Prefix);
    }

    internal static string[] Names(Assembly assembly)
    {
      return ManifestResources.Names(assembly, Prefix);
    }
  }
}
