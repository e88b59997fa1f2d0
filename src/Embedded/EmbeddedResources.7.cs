/*
 * Finds manifest resources in an assembly by exact name, by a name under an optional prefix, or by
 * the shortened form Strip produces, and lists names in those forms. Open tries the cheap direct
 * lookups first and only then scans every manifest name. Names builds one deduplicated list in
 * which prefix-relative names come before stripped ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;

namespace PRIRONOR.Embedded
{
    internal static class EmbeddedResources
    {
        internal static Stream Open([NotNull] Assembly assembly, [CanBeNull] string name)
        {
            return Open(assembly, name, null);
        }

        internal static Stream Open([NotNull] Assembly assembly, [CanBeNull] string name, string prefix)
        {
            // A null assembly or a null or empty name yields null instead of throwing.
            if (assembly == (Assembly)null || string.IsNullOrEmpty(name)) return null;
            Stream stream = (prefix != null) ? assembly.GetManifestResourceStream
                    (prefix + name)
                : null;
            if (stream == null) stream = assembly.GetManifestResourceStream(name);
            if (stream != null) return stream;
            // Fallback scan: the first manifest name, in GetManifestResourceNames order, whose
            // stripped form equals name is opened; for example name "b" matches "PRIRONOR.a/b".
            string[] resources = assembly.GetManifestResourceNames();
            for (int index = 0; index < resources.Length; index++)
                if (Strip(resources[index]) == name)
                    return assembly.GetManifestResourceStream(resources[index]);
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        internal static string[] Names(Assembly assembly, string prefix)
        {
            // Returns an empty array, never null, so callers can enumerate the result directly.
            if (assembly == (Assembly)null) return new string[0];
            string[] resources = assembly.GetManifestResourceNames();
            System.Collections.Generic.List<string> result =
                new System.Collections.Generic.List<string>();
            // Shared by both passes, so a name the prefix pass already produced is not added again
            // by the stripped pass.
            HashSet<string> seen = new HashSet<string>();
            if (prefix != null)
                for (int index = 0; index < resources.Length; index++)
                {
                    string item;
                    if (resources[index].StartsWith(prefix, StringComparison.Ordinal) &&
                        seen.Add(item = resources[index].Substring(prefix.Length)))
                        result.Add(item);
                }

            // Every resource is also listed in stripped form, so names without the prefix still
            // appear.
            for (int index = 0; index < resources.Length; index++)
            {
                string stripped = Strip(resources[index]);
                if (seen.Add(stripped)) result.Add(stripped);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Names that start with "PRIRONOR." and have a slash after position 3 lose everything up
        /// to and including the first slash. Other names are returned unchanged.
        /// </summary>
        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            if (slash <= 3 || !resource.StartsWith("PRIRONOR.", StringComparison.Ordinal))
                return resource;
            return resource.Substring(slash + 1);
        }
    }
}
