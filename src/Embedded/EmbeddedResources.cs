/*
 * Finds manifest resources in an assembly by name, and lists the names a caller can ask for. Open
 * tries the prefixed name, then the bare name, then any resource whose name matches after Strip.
 * Strip removes a leading "MT." segment up to its first slash. Names lists the names under the
 * prefix with the prefix cut off, then every stripped name. A shared set keeps each name once, so
 * prefixed entries come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded;

internal static class EmbeddedResources
{
    internal static Stream Open(Assembly assembly, string name) => Open(assembly, name, null);

    internal static Stream Open(Assembly assembly, string name, string prefix)
    {
        if (assembly == null || string.IsNullOrEmpty(name)) return null;
        // An exact prefixed match beats an exact bare match, which beats the stripped scan below.
        Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
        if (stream == null) stream = assembly.GetManifestResourceStream(name);
        if (stream != null) return stream;
        string[] resources = assembly.GetManifestResourceNames();
        // In the stripped scan, the first resource in manifest order whose stripped name matches
        // wins.
        for (int i = 0; i < resources.Length; i++)
            if (Strip(resources[i]) == name) return assembly.GetManifestResourceStream(resources[i]);
        return null;
    }

    internal static string[] Names(Assembly assembly) => Names(assembly, null);

    internal static string[] Names(Assembly assembly, string prefix)
    {
        if (assembly == null) return new string[0];
        string[] resources = assembly.GetManifestResourceNames();
        var names = new List<string>();
        var seen = new HashSet<string>();
        if (prefix != null)
        {
            for (int i = 0; i < resources.Length; i++)
                if (resources[i].StartsWith(prefix, StringComparison.Ordinal) &&
                    seen.Add(resources[i].Substring(prefix.Length)))
                    names.Add(resources[i].Substring(prefix.Length));
        }
        for (int i = 0; i < resources.Length; i++)
        {
            string stripped = Strip(resources[i]);
            if (seen.Add(stripped)) names.Add(stripped);
        }
        return names.ToArray();
    }

    internal static string Strip(string resource)
    {
        int slash = resource.IndexOf('/');
        // A name with no slash, a slash at index 3 or less, or no "MT." start comes back
        // unchanged. For example, "MT.X/a.png" becomes "a.png", but "MT./a" stays as is.
        if (slash <= 3 || !resource.StartsWith("MT.", StringComparison.Ordinal)) return resource;
        return resource.Substring(slash + 1);
    }
}
