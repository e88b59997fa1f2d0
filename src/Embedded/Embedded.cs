/*
 * Locates embedded manifest resources in an assembly, by exact name, by a name with a module
 * prefix added, or by a short name that matches a resource after Strip removes its
 * "PRIRONOR.<module>/" head. Open and Names both rely on Strip for short-name matching.
 * ModuleResources fixes the prefix to "PRIRONOR.Foundation/", so Foundation code can pass names
 * such as "a.png".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    /// <summary>
    /// Finds manifest resources by full name or by a name with its "PRIRONOR.&lt;module&gt;/"
    /// prefix removed.
    /// </summary>
    internal static class EmbeddedResources
    {
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        /// <summary>
        /// Lookup order is prefix+name, then the exact name, then a scan for the first resource
        /// whose stripped name equals name. For example, "a.png" with no prefix still finds
        /// "PRIRONOR.Other/a.png" on the scan. Null assembly or empty name gives null.
        /// </summary>
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) return null;

            Stream input = prefix == null ? null : assembly.GetManifestResourceStream(prefix + name);
            if (input == null) input = assembly.GetManifestResourceStream(name);
            if (input != null) return input;

            string[] names = assembly.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
                if (Strip(names[i]) == name) return assembly.GetManifestResourceStream(names[i]);
            return null;
        }

        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>
        /// Names under the prefix are listed first with the prefix removed. After that, every
        /// resource is added in its stripped form. The seen set drops repeats, so
        /// "PRIRONOR.Foundation/a.png" and "PRIRONOR.Other/a.png" yield one "a.png".
        /// </summary>
        internal static string[] Names(Assembly assembly, string prefix)
        {
            if (assembly == null) return new string[0];
            string[] resources = assembly.GetManifestResourceNames();
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            if (prefix != null)
                for (int i = 0; i < resources.Length; i++)
                    if (resources[i].StartsWith(
                        prefix,
                        StringComparison.Ordinal
                    ) && seen.Add(resources[i].Substring(prefix.Length)))
                        names.Add(resources[i].Substring(prefix.Length));
            for (int i = 0; i < resources.Length; i++)
            {
                string name = Strip(resources[i]);
                if (seen.Add(name)) names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Strips only names that start with "PRIRONOR." and have a '/' past position 3; e.g.
        /// "PRIRONOR.Foundation/a.png" becomes "a.png", while "x/a.png" stays as it is.
        /// </summary>
        internal static string Strip(string resource)
        {
            // A name with no '/' gives -1. The index <= 3 test catches that case, so the name is
            // returned unchanged.
            int index = resource.IndexOf('/');
            if (index <= 3 || !resource.StartsWith("PRIRONOR.", StringComparison.Ordinal))
                return resource;
            return resource.Substring(index + 1);
        }
    }
}

namespace PRIRONOR.Foundation
{
    internal static class ModuleResources
    {
        /// <summary>
        /// The trailing '/' means Strip and this prefix remove the same head from names such as
        /// "PRIRONOR.Foundation/a.png".
        /// </summary>
        internal const string Prefix = "PRIRONOR.Foundation/";

        internal static System.IO.Stream Open(
            System.Reflection.Assembly assembly,
            string name
        )
        {
            return PRIRONOR.Embedded.EmbeddedResources.Open(assembly, name, Prefix);
        }

        internal static string[] Names(System.Reflection.Assembly assembly)
        {
            return PRIRONOR.Embedded.EmbeddedResources.Names(assembly, Prefix);
        }
    }
}
