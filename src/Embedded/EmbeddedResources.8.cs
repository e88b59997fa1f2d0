/*
 * Resolves embedded resources by name, trying a module prefix first, then the exact name, then the
 * part after the slash of any "MT.<module>/" resource. Names lists resources the same way: the
 * entries under the given prefix come first with the prefix removed, then the stripped form of
 * every resource, with no name listed twice. ModuleResources passes its prefix to both methods.
 * VisualBundles calls both without a prefix to find and read bundles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    // One lookup for every embedded resource in the project. Resources named
    // "MT.<module>/<file>" can also be found by their bare file name.
    internal static class EmbeddedResources
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        /// <summary>
        /// Returns null for a null assembly or an empty name. Example: name "a.png" with prefix
        /// "MT.Touki/" tries "MT.Touki/a.png", then "a.png", then the first manifest entry whose
        /// stripped form is "a.png", such as "MT.Other/a.png". When several modules share a bare
        /// name, manifest order decides which one is opened.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name))
            {
                return null;
            }

            Stream stream = prefix != null
                ? assembly.GetManifestResourceStream(prefix + name)
                : null;
            if (stream == null)
            {
                stream = assembly.GetManifestResourceStream(name);
            }

            if (stream != null)
            {
                return stream;
            }

            // This scan runs only when both direct lookups miss, and it reads every resource name.
            string[] resources = assembly.GetManifestResourceNames();
            for (int index = 0; index < resources.Length; index++)
            {
                if (Strip(resources[index]) == name)
                {
                    return assembly.GetManifestResourceStream(resources[index]);
                }
            }

            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>
        /// The seen set is shared by both passes, so a name already added without its prefix is not
        /// added again in its stripped form.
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
                for (int index = 0; index < resources.Length; index++)
                {
                    if (resources[index].StartsWith(prefix, StringComparison.Ordinal)
                        && seen.Add(resources[index].Substring(prefix.Length)))
                    {
                        names.Add(resources[index].Substring(prefix.Length));
                    }
                }
            }

            // Stripping is skipped for resources that are not "MT." names, so these are listed
            // whole.
            for (int index = 0; index < resources.Length; index++)
            {
                string stripped = Strip(resources[index]);
                if (seen.Add(stripped))
                {
                    names.Add(stripped);
                }
            }

            return names.ToArray();
        }

        /// <summary>
        /// "MT.Touki/a.png" becomes "a.png"; any name not starting with "MT." is returned
        /// unchanged.
        /// </summary>
        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            // With a slash at index 3 or earlier (for example "MT./x") or no slash at all (-1),
            // the name is kept whole.
            if (slash <= 3 || !resource.StartsWith("MT.", StringComparison.Ordinal))
            {
                return resource;
            }

            return resource.Substring(slash + 1);
        }
    }
}
