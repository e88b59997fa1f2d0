using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    /// <summary>
    /// Model-agnostic access to embedded resources, shared by every feature
    /// that ships its own bundle.
    ///
    /// Lookups fall back from the exact name to a match against each resource
    /// name with its project prefix (up to the first '/') removed.
    /// </summary>
    internal static class EmbeddedResources
    {
        /// <summary>
        /// Returns null, never throws, when the assembly is null, the name is empty or nothing
        /// matches; callers must check for null and dispose the stream.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) { return null; }
            // Order of lookup: prefix plus name, then the exact name, then the first resource
            // whose stripped name equals the name. With duplicate stripped names, the earliest in
            // manifest order wins.
            Stream stream = prefix == null ? null : assembly.GetManifestResourceStream(prefix + name);
            if (stream == null) { stream = assembly.GetManifestResourceStream(name); }
            if (stream != null) { return stream; }
            string[] all = assembly.GetManifestResourceNames();
            for (int i = 0; i < all.Length; i++)
            {
                if (Strip(all[i]) == name)
                {
                    return assembly.GetManifestResourceStream(all[i]);
                }
            }
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>Logical names available. Names under the prefix come first with
        /// the prefix removed; each logical name appears only once.</summary>
        internal static string[] Names(Assembly assembly, string prefix)
        {
            // A null assembly gives an empty array, not null.
            if (assembly == null) { return new string[0]; }
            string[] all = assembly.GetManifestResourceNames();
            List<string> found = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            // Names under the prefix are taken first so that their short form claims the logical
            // name before another resource whose stripped form is the same.
            if (prefix != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].StartsWith(prefix, StringComparison.Ordinal)
                        && seen.Add(all[i].Substring(prefix.Length)))
                    {
                        found.Add(all[i].Substring(prefix.Length));
                    }
                }
            }
            for (int i = 0; i < all.Length; i++)
            {
                string name = Strip(all[i]);
                if (seen.Add(name)) { found.Add(name); }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Cuts up to and including the first '/' only for names starting with "PRIRONOR." whose
        /// slash comes after position 3, e.g. "PRIRONOR.Blueprints/a.json" becomes "a.json". Any
        /// other name is returned as it is.
        /// </summary>
        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            if (slash > 3 && resource.StartsWith("PRIRONOR.", StringComparison.Ordinal)) { return resource.Substring(slash + 1); }
            return resource;
        }
    }
}
