/*
 * Finds embedded manifest resources by a short name, however they were embedded. Open tries the
 * prefixed name, then the exact name, then any resource whose stripped name matches. Names lists
 * short names, prefix-stripped ones first, with duplicates removed through a set. Strip is the
 * shared rule that drops an "MT.xxx/" module folder.
 */
namespace PRIRONOR.Embedded
{
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;

    // One helper for every module: resources may be logical-name embedded
    // or path-embedded (`MT.Module/icons/x.png`); both resolve the same way everywhere.
    internal static class EmbeddedResources
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) return null;
            // With prefix "MT.Dialogue/" and name "icons/x.png", the first try is
            // "MT.Dialogue/icons/x.png".
            Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (stream == null) stream = assembly.GetManifestResourceStream(name);
            if (stream != null) return stream;
            // The fallback scan returns the first resource whose stripped name matches. If two
            // modules share a short path, the one listed first wins.
            string[] names = assembly.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (Strip(names[i]) == name)
                {
                    return assembly.GetManifestResourceStream(names[i]);
                }
            }
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) return new string[0];
            string[] all = assembly.GetManifestResourceNames();
            var result = new List<string>();
            var taken = new HashSet<string>();
            if (prefix != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    if (!all[i].StartsWith(prefix, System.StringComparison.Ordinal)) continue;
                    // A resource under the prefix is added by its remainder, and the later Strip
                    // pass skips it as a duplicate.
                    if (taken.Add(all[i].Substring(prefix.Length))) result.Add(all[i].Substring(prefix.Length));
                }
            }
            // Every resource is then added by its stripped name, so names outside the prefix also
            // appear, after the prefixed ones.
            for (int i = 0; i < all.Length; i++)
            {
                string name = Strip(all[i]);
                if (taken.Add(name)) result.Add(name);
            }
            return result.ToArray();
        }

        internal static string Strip(string resource)
        {
            // Strips only when the name starts with "MT." and the first slash comes after index 3.
            // For example, "MT.Ui/a.png" becomes "a.png", while "MT./a.png" stays whole.
            int slash = resource.IndexOf('/');
            return slash > 3 && resource.StartsWith("MT.", System.StringComparison.Ordinal)
                ? resource.Substring(slash + 1) : resource;
        }
    }
}
