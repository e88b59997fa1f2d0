using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    /// <summary>
    /// Looks up resources embedded in the given assembly by name, optionally under a prefix, and
    /// lists their names.
    /// </summary>
    internal static class DLLResources
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        /// <summary>
        /// Tries the prefixed name first, then the exact name, then any resource whose stripped
        /// name matches. Returns null for a null assembly, an empty name or no match.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) return null;
            Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (stream == null) stream = assembly.GetManifestResourceStream(name);
            if (stream != null) return stream;
            string[] all = assembly.GetManifestResourceNames();
            for (int i = 0; i < all.Length; i++)
            {
                // The first resource in manifest order wins when several strip to the same name.
                if (Strip(all[i]) == name) return assembly.GetManifestResourceStream(all[i]);
            }
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>
        /// Prefix-stripped names come first, then stripped full names. The set keeps each name
        /// once, so "PRIRONOR.A.icon.png" with prefix "PRIRONOR.A." yields "icon.png" a single
        /// time.
        /// </summary>
        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) return new string[0];
            string[] all = assembly.GetManifestResourceNames();
            var list = new List<string>();
            var seen = new HashSet<string>();
            if (prefix != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i].StartsWith(prefix, StringComparison.Ordinal) && seen.Add(all[i].Substring(prefix.Length))) list.Add(all[i].Substring(prefix.Length));
                }
            }
            for (int i = 0; i < all.Length; i++)
            {
                string stripped = Strip(all[i]);
                if (seen.Add(stripped)) list.Add(stripped);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Only names starting with "PRIRONOR." that contain a slash lose everything up to the
        /// first slash, so "PRIRONOR.X/a.png" becomes "a.png". Other names come back unchanged.
        /// </summary>
        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            if (slash > 3 && resource.StartsWith("PRIRONOR.", StringComparison.Ordinal)) return resource.Substring(slash + 1);
            return resource;
        }
    }
}
