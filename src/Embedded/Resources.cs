/*
 * Resolves embedded resources by logical name. Open tries prefix plus name, then the bare name,
 * then the first resource whose namespace-stripped name matches. Names lists logical names with
 * the caller's prefixed ones first and duplicates dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    /// <summary>
    /// Single implementation behind every module's resource lookup. Resource names keep
    /// their path behind a declared namespace: "MT.Module/file.ext".
    /// </summary>
    internal static class Resources
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            // A null assembly or an empty name returns null rather than throwing.
            if (assembly == null || string.IsNullOrEmpty(name)) { return null; }
            Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (stream == null) { stream = assembly.GetManifestResourceStream(name); } // bare legacy/root
            if (stream != null) { return stream; }
            string[] all = assembly.GetManifestResourceNames();
            for (int i = 0; i < all.Length; i++)
            {
                // This fallback can return another module's resource: "MT.Other/a.png" answers a
                // lookup for "a.png".
                if (Strip(all[i]) == name) { return assembly.GetManifestResourceStream(all[i]); }
            }
            return null;
        }

        internal static string[] Names(Assembly assembly) { return Names(assembly, null); }

        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) { return new string[0]; }
            string[] all = assembly.GetManifestResourceNames();
            var list = new List<string>();
            var seen = new HashSet<string>();

            // Prefixed names first.
            if (prefix != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    // Prefixed entries register their short name in seen, so the stripped pass
                    // below skips the same resource.
                    if (all[i].StartsWith(prefix, StringComparison.Ordinal)
                        && seen.Add(all[i].Substring(prefix.Length)))
                    {
                        list.Add(all[i].Substring(prefix.Length));
                    }
                }
            }

            for (int i = 0; i < all.Length; i++)
            {
                // Also adds root names and other modules' names, so the list is not limited to the
                // prefix.
                string stripped = Strip(all[i]);
                if (seen.Add(stripped)) { list.Add(stripped); }
            }
            return list.ToArray();
        }

        internal static string Strip(string resource)
        {
            // Drops a declared "MT.Module/" namespace; other names are returned unchanged.
            int slash = resource.IndexOf('/');
            // "MT." is three characters, so slash > 3 requires a non-empty module name: "MT.A/b"
            // becomes "b" while "MT./b" stays unchanged. Only the first slash counts, so
            // "MT.A/d/f" gives "d/f".
            if (slash > 3 && resource.StartsWith("MT.", StringComparison.Ordinal)) { return resource.Substring(slash + 1); }
            return resource;
        }

    }
}
