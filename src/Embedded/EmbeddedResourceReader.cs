using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    /// <summary>
    /// Reads an assembly's manifest resources by name, tolerating a
    /// literal "MT.*/" wrapper prefix on the stored names.
    /// </summary>
    internal static class EmbeddedResourceReader
    {
        /// <summary>
        /// The embedded stream for <paramref name="name"/>: exact name first,
        /// then a manifest name whose stripped form matches. Null when absent.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        /// <summary>
        /// As <see cref="Open(Assembly,string)"/>, but tries
        /// <paramref name="prefix"/> plus the name before anything else.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            // A prefixed name, when given, is tried before the plain one.
            var stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;

            if (stream == null)
            {
                stream = assembly.GetManifestResourceStream(name);
            }

            if (stream != null)
            {
                return stream;
            }

            // Falls back to a linear search over stripped names, returning the first match.
            foreach (var manifest in assembly.GetManifestResourceNames())
            {
                if (Strip(manifest) == name)
                {
                    return assembly.GetManifestResourceStream(manifest);
                }
            }

            return null;
        }

        /// <summary>
        /// Manifest names with a literal "MT.*/" wrapper prefix stripped.
        /// </summary>
        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>
        /// As <see cref="Names(Assembly)"/>, but names starting with the
        /// caller's prefix come first, with the prefix removed.
        /// </summary>
        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null)
            {
                return new string[0];
            }

            var names = assembly.GetManifestResourceNames();
            var list = new List<string>();
            var seen = new HashSet<string>();

            if (prefix != null)
            {
                // Prefixed names are listed first, so a stripped duplicate found later is dropped.
                for (var i = 0; i < names.Length; i++)
                {
                    if (names[i].StartsWith(prefix, StringComparison.Ordinal) &&
                        seen.Add(names[i].Substring(prefix.Length)))
                    {
                        list.Add(names[i].Substring(prefix.Length));
                    }
                }
            }

            for (var i = 0; i < names.Length; i++)
            {
                var stripped = Strip(names[i]);

                if (seen.Add(stripped))
                {
                    list.Add(stripped);
                }
            }

            return list.ToArray();
        }

        internal static string Strip(string resource)
        {
            var slash = resource.IndexOf('/');

            // Only names starting with "MT." and having a slash after index 3 are stripped, up to
            // and including that first slash.
            return slash > 3 && resource.StartsWith("MT.", StringComparison.Ordinal)
                ? resource.Substring(slash + 1)
                : resource;
        }
    }
}
