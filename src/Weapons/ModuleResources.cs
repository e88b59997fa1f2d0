/*
 * Opens and lists the assembly's embedded resources under the MT.Weapons/ prefix by handing that
 * prefix to AnyResources.
 */
using System.IO;
using PRIRONOR.Embedded;

namespace PRIRONOR.Weapons
{
  // Embedded resources under the weapons prefix.
  internal static class ModuleResources
  {
    internal const string Prefix = "MT.Weapons/";

    internal static Stream Open(System.Reflection.Assembly assembly, string name)
    {
      return AnyResources.Open(assembly, name, Prefix);
    }

    internal static string[] Names(System.Reflection.Assembly assembly)
    {
      return AnyResources.Names(assembly, Prefix);
    }
  }
}
