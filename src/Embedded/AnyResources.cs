/*
 * Finds embedded manifest resources by a logical name; a manifest name that starts with
 * "PRIRONOR." may carry a folder part up to its first slash. Open tries the prefixed name, then
 * the bare name, then a scan of stripped names. Names yields those same stripped names, so its
 * output can be passed back to Open.
 */
using System.IO;
using System.Reflection;

namespace PRIRONOR.Embedded;

/// <summary>Multi-TU builds lose non-seed logical resource names.</summary>
internal static class AnyResources
{
    internal static Stream? Open(Assembly assembly, string name) => Open(assembly, name, (string?)null);
    internal static Stream? Open(Assembly assembly, string name, string? prefix)
    {
        if (assembly == null || string.IsNullOrEmpty(name)) return null;
        // Exact names are tried before the stripping scan, so a full manifest match always wins
        // over a stripped one.
        var exact = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
        if (exact == null) exact = assembly.GetManifestResourceStream(name);
        if (exact != null) return exact;
        foreach (string resource in assembly.GetManifestResourceNames())
            if (Strip(resource) == name) return assembly.GetManifestResourceStream(resource);
        return null;
    }

    internal static string[] Names(Assembly assembly) => Names(assembly, (string?)null);
    internal static string[] Names(Assembly assembly, string? prefix)
    {
        if (assembly == null) return new string[0];
        var all = assembly.GetManifestResourceNames();
        var names = new System.Collections.Generic.List<string>();
        var seen = new System.Collections.Generic.HashSet<string>();
        // Prefixed resources are listed first with the prefix removed, and the seen set stops
        // duplicates; such a resource can still appear a second time under its stripped full name.
        if (prefix != null)
            for (int i = 0; i < all.Length; i++)
                if (all[i].StartsWith(prefix, System.StringComparison.Ordinal) &&
                    seen.Add(all[i].Substring(prefix.Length))) names.Add(all[i].Substring(prefix.Length));
        for (int i = 0; i < all.Length; i++)
        {
            string logical = Strip(all[i]);
            if (seen.Add(logical)) names.Add(logical);
        }
        return names.ToArray();
    }

    internal static string Strip(string resource)
    {
        int slash = resource.IndexOf('/');
        // Only names starting with "PRIRONOR." and a slash past index 3 are stripped; others pass
        // through unchanged.
        if (slash <= 3 || !resource.StartsWith("PRIRONOR.", System.StringComparison.Ordinal))
            return resource;
        // Example: "PRIRONOR.Assets/mt_ghost" has its slash at index 15 and becomes "mt_ghost".
        return resource.Substring(slash + 1);
    }
}
