using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    /// <summary>Reads manifest resources embedded by the shared module build.</summary>
    internal static class ModuleResources
    {
        /// <summary>Stable prefix of every module-owned resource name.</summary>
        internal const string Prefix = "MT.";

        /// <summary>The stream of a resource, by its .Embedded file path.</summary>
        /// <param name="assembly">Assembly that owns the resources.</param>
        /// <param name="name">Path used as .Embedded, as the compiler names it, or by its file.</param>
        internal static Stream Open(Assembly assembly, string name)
        {
            return Open(assembly, name, null);
        }

        /// <summary>The stream of a resource, preferring a distinct prefixed name.</summary>
        /// <param name="assembly">Assembly that owns the resources.</param>
        /// <param name="name">Path used as .Embedded, as the compiler names it, or by its file.</param>
        /// <param name="prefix">Prefix of the distinct name, null when the module has none.</param>
        internal static Stream Open(Assembly assembly, string name, string prefix)
        {
            if (assembly == null || string.IsNullOrEmpty(name)) { return null; }
            // A prefixed name wins over the plain one when both exist.
            Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (stream == null) { stream = assembly.GetManifestResourceStream(name); }
            if (stream != null) { return stream; }
            // Edited modules may flatten or rename the compiled resource files.
            string[] names = assembly.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                // Last resort matches names with their module folder stripped.
                if (Strip(names[i]) == name) { return assembly.GetManifestResourceStream(names[i]); }
            }
            return null;
        }

        /// <summary>Embedded resource names with the build prefix removed where present.</summary>
        /// <param name="assembly">Assembly that owns the resources.</param>
        internal static string[] Names(Assembly assembly)
        {
            return Names(assembly, null);
        }

        /// <summary>Embedded resource names, the resources of the prefix first and unique.</summary>
        /// <param name="assembly">Assembly that owns the resources.</param>
        /// <param name="prefix">Prefix of the distinct names, null when the module has none.</param>
        internal static string[] Names(Assembly assembly, string prefix)
        {
            // Null assembly yields an empty list, never null.
            if (assembly == null) { return new string[0]; }
            string[] all = assembly.GetManifestResourceNames();
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            if (prefix != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    // Prefixed names come first, so they win over a stripped duplicate later.
                    if (all[i].StartsWith(prefix, System.StringComparison.Ordinal)
                        && seen.Add(all[i].Substring(prefix.Length)))
                    {
                        names.Add(all[i].Substring(prefix.Length));
                    }
                }
            }
            for (int i = 0; i < all.Length; i++)
            {
                string name = Strip(all[i]);
                if (seen.Add(name)) { names.Add(name); }
            }
            return names.ToArray();
        }

        // Removes the module folder in front of the first '/' from prefixed resource names.
        internal static string Strip(string resource)
        {
            int separator = resource.IndexOf('/');
            // Strips only when the slash comes after "MT." itself and the name starts with it,
            // e.g. "MT.Teleport/a.png" becomes "a.png".
            return separator > Prefix.Length && resource.StartsWith(Prefix, System.StringComparison.Ordinal)
                ? resource.Substring(separator + 1) : resource;
        }
    }
}
