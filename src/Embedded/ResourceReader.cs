using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

// ================================================================
//  Embedded resource reader.
//
//  With a prefix, the prefixed manifest name is tried first, then
//  the flat name, then the names with the "MT.<...>/" path mapping
//  removed.
// ================================================================
namespace PRIRONOR.Embedded
{
    internal static class ResourceReader
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        // Try the prefixed manifest name first, then the flat one.
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) return null;

            // Without a prefix, only the flat name and the stripped-name search are tried.
            Stream s = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (s == null) s = assembly.GetManifestResourceStream(name);
            if (s != null) return s;

            // If neither exact name exists, the first resource whose stripped name matches is
            // used.
            string[] names = assembly.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (Strip(names[i]) == name) return assembly.GetManifestResourceStream(names[i]);
            }
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        // Normalized names: those under the prefix are reported WITHOUT
        // that prefix; all the others follow, with the path mapping removed.
        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) return new string[0];
            string[] raw = assembly.GetManifestResourceNames();
            List<string> names = new List<string>(raw.Length);
            HashSet<string> seen = new HashSet<string>();
            if (prefix != null)
                for (int i = 0; i < raw.Length; i++)
                    if (raw[i].StartsWith(prefix, StringComparison.Ordinal) && seen.Add(raw[i].Substring(prefix.Length)))
                        names.Add(raw[i].Substring(prefix.Length));
            for (int i = 0; i < raw.Length; i++)
            {
                string s = Strip(raw[i]);
                if (seen.Add(s)) names.Add(s);
            }
            return names.ToArray();
        }

        // Reverse the path mapping: "MT.Shared/Lists/x.txt" -> "Lists/x.txt".
        // Only applied to names that start with "MT." and have a slash
        // after it.
        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            // "slash <= 3" requires some text after "MT." before the slash; other names come back
            // unchanged.
            if (slash <= 3 || !resource.StartsWith("MT.", StringComparison.Ordinal)) return resource;
            return resource.Substring(slash + 1);
        }
    }
}
