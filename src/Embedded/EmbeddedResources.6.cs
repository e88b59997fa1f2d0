/*
 * Looks up resources embedded in an assembly by short name and lists those names. A resource can
 * be named in full, with a caller-given prefix removed, or in the form Strip produces. Because
 * Open and Names use the same forms, a name from Names opens with Open given the same prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded
{
    internal static class EmbeddedResources
    {
        internal static Stream Open(Assembly assembly, string name, string prefix = null)
        {
            // A null assembly or empty name gives null rather than an exception; on success the
            // stream is not disposed here.
            if (assembly == null || string.IsNullOrEmpty(name)) return null;
            Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
            if (stream == null) stream = assembly.GetManifestResourceStream(name);
            if (stream != null) return stream;
            string[] list = assembly.GetManifestResourceNames();
            // As a last resort, the first resource whose stripped form equals name is used, so
            // "PRIRONOR.Data/map.json" answers "map.json".
            for (int i = 0; i < list.Length; i++) if (Strip(list[i]) == name) return assembly.GetManifestResourceStream(list[i]);
            return null;
        }

        internal static string[] Names(Assembly assembly, string prefix = null)
        {
            if (assembly == null) return new string[0];
            string[] full = assembly.GetManifestResourceNames();
            List<string> names = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            // Prefixed entries come first, without their prefix; the later pass adds each stripped
            // name not yet seen, so a resource reachable both ways is listed once.
            if (prefix != null)
                for (int i = 0; i < full.Length; i++)
                    if (full[i].StartsWith(prefix, StringComparison.Ordinal) && seen.Add(full[i].Substring(prefix.Length)))
                        names.Add(full[i].Substring(prefix.Length));
            for (int i = 0; i < full.Length; i++)
            {
                string name = Strip(full[i]);
                if (seen.Add(name)) names.Add(name);
            }
            return names.ToArray();
        }

        internal static string Strip(string resource)
        {
            int slash = resource.IndexOf('/');
            // Only PRIRONOR resource names with a slash after the fourth character lose the part
            // up to it; others are returned as is.
            return slash > 3 && resource.StartsWith("PRIRONOR.", StringComparison.Ordinal) ? resource.Substring(slash + 1) : resource;
        }
    }
}
