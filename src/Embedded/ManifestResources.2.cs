/*
 * Opens and lists resources embedded in an assembly, accepting either bare names or names under a
 * "PRIRONOR.<module>/" head. A lookup tries the prefixed name first, then the exact name. Failing
 * both, it scans all resource names and compares each with its head removed by Strip. Names uses
 * the same two forms, so each entry it lists can be passed back to Open.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
  internal static class ManifestResources
  {
    internal static Stream Open(Assembly assembly, string name)
    {
      return Open(assembly, name, null);
    }

    /// <summary>
    /// A null assembly or an empty name returns null without touching the assembly. A null prefix
    /// skips the prefixed attempt.
    /// </summary>
    internal static Stream Open(Assembly assembly, string name, string prefix)
    {
      if (assembly == null || string.IsNullOrEmpty(name))
      {
        return null;
      }

      Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
      if (stream == null)
      {
        stream = assembly.GetManifestResourceStream(name);
      }
      if (stream != null)
      {
        return stream;
      }

      // The scan runs only after both direct lookups fail. The first resource whose stripped name
      // equals the request wins, in the order GetManifestResourceNames returns.
      string[] resources = assembly.GetManifestResourceNames();
      for (int i = 0; i < resources.Length; i++)
      {
        if (Strip(resources[i]) == name)
        {
          return assembly.GetManifestResourceStream(resources[i]);
        }
      }
      return null;
    }

    internal static string[] Names(Assembly assembly)
    {
      return Names(assembly, null);
    }

    /// <summary>
    /// Names come back in two passes: first the prefixed resources with the prefix cut off, then
    /// every resource passed through Strip. The seen set keeps only the first copy of each name.
    /// For example, "PRIRONOR.SevenPowers/a.png" yields "a.png" once, even though both passes
    /// produce it.
    /// </summary>
    internal static string[] Names(Assembly assembly, string prefix)
    {
      if (assembly == null)
      {
        return new string[0];
      }

      string[] resources = assembly.GetManifestResourceNames();
      List<string> names = new List<string>();
      HashSet<string> seen = new HashSet<string>();
      if (prefix != null)
      {
        for (int i = 0; i < resources.Length; i++)
        {
          if (resources[i].StartsWith(prefix, StringComparison.Ordinal) && seen.Add(resources[i].Substring(prefix.Length)))
          {
            names.Add(resources[i].Substring(prefix.Length));
          }
        }
      }

      for (int i = 0; i < resources.Length; i++)
      {
        string stripped = Strip(resources[i]);
        if (seen.Add(stripped))
        {
          names.Add(stripped);
        }
      }
      return names.ToArray();
    }

    /// <summary>
    /// Drops a "PRIRONOR.&lt;module&gt;/" head, e.g. "PRIRONOR.SevenPowers/a.png" becomes "a.png";
    /// a slash at index 3 or earlier leaves the name as is.
    /// </summary>
    internal static string Strip(string resource)
    {
      int slash = resource.IndexOf('/');
      if (slash <= 3 || !resource.StartsWith("PRIRONOR.", StringComparison.Ordinal))
      {
        return resource;
      }
      return resource.Substring(slash + 1);
    }
  }
}
