/*
 * Finds manifest resources in an assembly by short name, trying a module prefix, then the bare
 * name, then any resource whose shortened form matches. Names lists each short name once, with
 * prefixed matches first, and Strip sets the shortening rule both methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    internal static class EmbeddedResources
    {
        internal static Stream Open(Assembly assembly, string name) => Open(assembly, name, null);

        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) return null;
            // With a prefix, "icon.png" is tried as prefix + "icon.png" and then as "icon.png"; a
            // null prefix skips the first lookup.
            var stream = (prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null) ?? assembly.GetManifestResourceStream(name);
            if (stream != null) return stream;
            // The fallback scans in manifest order and returns the first resource whose stripped
            // name matches, which can belong to another module's prefix.
            foreach (var resource in assembly.GetManifestResourceNames())
                if (Strip(resource) == name) return assembly.GetManifestResourceStream(resource);
            return null;
        }

        internal static string[] Names(Assembly assembly) => Names(assembly, null);

        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) return new string[0];
            var resources = assembly.GetManifestResourceNames();
            var names = new List<string>();
            var seen = new HashSet<string>();
            if (prefix != null)
                foreach (var resource in resources)
                    if (resource.StartsWith(prefix, StringComparison.Ordinal) && seen.Add(resource.Substring(prefix.Length)))
                        names.Add(resource.Substring(prefix.Length));
            // This second pass adds every stripped name not yet seen, so resources outside the
            // prefix still appear, after the prefixed ones.
            foreach (var resource in resources)
            {
                var stripped = Strip(resource);
                if (seen.Add(stripped)) names.Add(stripped);
            }
            return names.ToArray();
        }

        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            // Example: "MT.ArmorMk/icon.png" has its slash at index 10 and becomes "icon.png"; a
            // name without "MT.", or with its first slash at index 3 or earlier, is returned
            // whole.
            return slash > 3 && resource.StartsWith("MT.", StringComparison.Ordinal) ? resource.Substring(slash + 1) : resource;
        }
    }
}
