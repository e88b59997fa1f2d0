/*
 * Finds an assembly's embedded manifest resources by short name. It tries the optional prefixed
 * name first, then the bare name, then any resource whose name reduces to the same short name once
 * a leading "MT." segment up to the first slash is cut off. Names lists short names, putting
 * prefixed ones first and dropping duplicates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded;

internal static class Assets
{
    internal static Stream Open(Assembly assembly, string name)
        => Open(assembly, name, null);

    /// <summary>
    /// For name "icon.png" with prefix "MT.Journal/", the order is "MT.Journal/icon.png", then
    /// "icon.png", then a scan comparing Strip(resource) with name, where the first match in
    /// manifest order wins; a null assembly, an empty name or no match gives null.
    /// </summary>
    internal static Stream Open(Assembly assembly, string name, string prefix)
    {
        if (assembly == null || string.IsNullOrEmpty(name))
            return null;
        Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
        if (stream == null)
            stream = assembly.GetManifestResourceStream(name);
        if (stream != null)
            return stream;
        string[] resources = assembly.GetManifestResourceNames();
        foreach (string resource in resources)
        {
            if (Strip(resource) == name)
                return assembly.GetManifestResourceStream(resource);
        }
        return null;
    }

    internal static string[] Names(Assembly assembly)
        => Names(assembly, null);

    internal static string[] Names(Assembly assembly, string prefix)
    {
        if (assembly == null)
            return new string[0];
        string[] resources = assembly.GetManifestResourceNames();
        var names = new List<string>();
        var seen = new HashSet<string>();
        // Prefixed entries go first so their short names claim their places in seen; the second
        // pass adds only stripped names not yet present, e.g. "MT.Journal/a.png" gives "a.png" and
        // a later "MT.Other/a.png" is skipped.
        if (prefix != null)
        {
            foreach (string resource in resources)
            {
                if (resource.StartsWith(prefix, StringComparison.Ordinal)
                    && seen.Add(resource.Substring(prefix.Length)))
                    names.Add(resource.Substring(prefix.Length));
            }
        }
        foreach (string resource in resources)
        {
            string stripped = Strip(resource);
            if (seen.Add(stripped))
                names.Add(stripped);
        }
        return names.ToArray();
    }

    /// <summary>
    /// Cuts through the first slash only when the name starts with "MT." and the slash is past
    /// index 3, e.g. "MT.Journal/a.png" becomes "a.png", while "MT./a.png" (slash at 3) and
    /// "X/a.png" stay as they are.
    /// </summary>
    internal static string Strip(string resource)
    {
        int slash = resource.IndexOf('/');
        if (slash <= 3 || !resource.StartsWith("MT.", StringComparison.Ordinal))
            return resource;
        return resource.Substring(slash + 1);
    }
}
