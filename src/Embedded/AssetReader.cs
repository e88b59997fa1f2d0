using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded;

/// <summary>Resolution of a bundled resource against whichever form plugin
/// assembly packaging took hold of.</summary>
internal static class AssetReader
{
    internal static Stream Open(Assembly assembly, string name)
    {
        return Open(assembly, name, null);
    }

    /// <summary>The prefixed name is tried before the bare one, and both
    /// before a search over the stripped resource names.</summary>
    internal static Stream Open(Assembly assembly, string name, string prefix)
    {
        // Null or empty input yields null rather than an exception.
        if (assembly == null || string.IsNullOrEmpty(name)) return null;
        Stream stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
        if (stream == null) stream = assembly.GetManifestResourceStream(name);
        if (stream != null) return stream;
        // Last resort: the first resource whose stripped name matches exactly is returned.
        string[] names = assembly.GetManifestResourceNames();
        for (int i = 0; i < names.Length; i++)
        {
            if (Strip(names[i]) != name) continue;
            return assembly.GetManifestResourceStream(names[i]);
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
        string[] natural = assembly.GetManifestResourceNames();
        var mapped = new List<string>();
        // Case-sensitive, so two entries that differ only by case both count.
        var seen = new HashSet<string>();
        // Prefixed names come first, so when a prefixed and a stripped name are the same, the
        // prefixed one is listed and the duplicate dropped.
        if (prefix != null)
        {
            for (int i = 0; i < natural.Length; i++)
            {
                if (!natural[i].StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (seen.Add(natural[i].Substring(prefix.Length)))
                    mapped.Add(natural[i].Substring(prefix.Length));
            }
        }
        // Every resource is also listed under its stripped name; names without the MT. pattern are
        // listed as they are.
        for (int i = 0; i < natural.Length; i++)
        {
            string name = Strip(natural[i]);
            if (seen.Add(name)) mapped.Add(name);
        }
        return mapped.ToArray();
    }

    internal static string Strip(string resource)
    {
        int slash = resource.IndexOf('/');
        // Removes everything up to the first slash only from names starting "MT." with the slash
        // after position 3. Example: "MT.Pack/icon.png" becomes "icon.png".
        return slash > 3 && resource.StartsWith("MT.", StringComparison.Ordinal) ? resource.Substring(slash + 1) : resource;
    }
}
