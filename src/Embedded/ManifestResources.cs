namespace PRIRONOR.Embedded;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

/// <summary>Resolves manifest resources with or without a plugin prefix.</summary>
internal static class ManifestResources
{
    /// <summary>Opens a resource by its full or unqualified name.</summary>
    internal static Stream Open(Assembly assembly, string name) => Open(assembly, name, null);

    /// <summary>Opens a resource, trying the prefixed name first.</summary>
    internal static Stream Open(Assembly assembly, string name, string prefix)
    {
        if (assembly == null || string.IsNullOrEmpty(name)) return null;
        // The prefixed name is tried first, then the exact name, and last any resource whose
        // stripped name matches.
        var stream = prefix != null ? assembly.GetManifestResourceStream(prefix + name) : null;
        if (stream == null) stream = assembly.GetManifestResourceStream(name);
        if (stream != null) return stream;
        foreach (var resource in assembly.GetManifestResourceNames())
        {
            // Returns the first match in manifest order when several module folders hold the same
            // unqualified name.
            if (Strip(resource) == name) return assembly.GetManifestResourceStream(resource);
        }
        return null;
    }

    /// <summary>Lists unqualified resource names.</summary>
    internal static string[] Names(Assembly assembly) => Names(assembly, null);

    /// <summary>Lists unqualified resource names, prefixed ones first.</summary>
    internal static string[] Names(Assembly assembly, string prefix)
    {
        if (assembly == null) return new string[0];
        var resources = assembly.GetManifestResourceNames();
        var names = new List<string>();
        var seen = new HashSet<string>();
        // Names under this prefix are listed first, so they win over same-named resources from
        // other modules.
        if (prefix != null)
        {
            foreach (var resource in resources)
            {
                if (!resource.StartsWith(prefix, StringComparison.Ordinal)) continue;
                var local = resource.Substring(prefix.Length);
                // The HashSet drops duplicate unqualified names, keeping the first one seen.
                if (seen.Add(local)) names.Add(local);
            }
        }
        foreach (var resource in resources)
        {
            var local = Strip(resource);
            if (seen.Add(local)) names.Add(local);
        }
        return names.ToArray();
    }

    /// <summary>Removes a module folder from a resource name.</summary>
    internal static string Strip(string resource)
    {
        var slash = resource.IndexOf('/');
        // Only names starting with "MT." whose first slash is past index 3 are stripped; "MT.X/a"
        // becomes "a", and anything else is returned unchanged.
        if (slash <= 3 || !resource.StartsWith("MT.", StringComparison.Ordinal)) return resource;
        return resource.Substring(slash + 1);
    }
}
