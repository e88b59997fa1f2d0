/*
 * Finds embedded manifest resources by short name. Open and Names look under a caller's prefix
 * first, then at bare names and at names cut down by Strip, which drops a leading "MT.<module>/"
 * head. Nothing is cached, so each call rereads the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    internal static class ResourceLookup
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        /// <summary>
        /// Probes prefix + name, then name, then opens the first manifest entry whose stripped form
        /// equals name. For "a.txt" under "MT.Guild.Trade/", the first probe is
        /// "MT.Guild.Trade/a.txt". A null assembly, an empty name or no match gives null.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) return null;

            var stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (stream == null) stream = assembly.GetManifestResourceStream(name);
            if (stream != null) return stream;

            var resources = assembly.GetManifestResourceNames();
            for (int index = 0; index < resources.Length; index++)
            {
                if (Strip(resources[index]) == name) return assembly.GetManifestResourceStream(resources[index]);
            }
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>
        /// Prefixed entries come first with the prefix removed, then every other stripped name. The
        /// seen set drops repeats, so "MT.Guild.Trade/a.txt" plus "MT.Other/a.txt" yields a single
        /// "a.txt".
        /// </summary>
        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) return new string[0];

            var resources = assembly.GetManifestResourceNames();
            var names = new List<string>();
            var seen = new HashSet<string>();
            if (prefix != null)
            {
                for (int index = 0; index < resources.Length; index++)
                {
                    if (resources[index].StartsWith(prefix, StringComparison.Ordinal) && seen.Add(resources[index].Substring(prefix.Length)))
                        names.Add(resources[index].Substring(prefix.Length));
                }
            }

            for (int index = 0; index < resources.Length; index++)
            {
                var stripped = Strip(resources[index]);
                if (seen.Add(stripped)) names.Add(stripped);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Cuts through the first slash only for names starting "MT." whose slash lies past index
        /// 3, so "MT./x" and "icon.png" stay whole.
        /// </summary>
        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            if (slash <= 3 || !resource.StartsWith("MT.", StringComparison.Ordinal)) return resource;
            return resource.Substring(slash + 1);
        }
    }
}
