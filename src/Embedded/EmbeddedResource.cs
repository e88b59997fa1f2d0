using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PRIRONOR.Embedded;

// Acceso a recursos incrustados por nombre, con o sin el directorio del manifiesto.
internal static class EmbeddedResource
{
    internal static Stream Open(Assembly assembly, string name)
        => Open(assembly, name, null);

    internal static Stream Open(Assembly assembly, string name, string prefix)
    {
        // A null assembly or empty name gives null rather than throwing.
        if (assembly == null || string.IsNullOrEmpty(name)) return null;

        // Con prefijo se prueba primero el nombre completo.
        if (prefix != null && assembly.GetManifestResourceStream(prefix + name) is { } prefixed) return prefixed;

        // Rápido: el caso general.
        if (assembly.GetManifestResourceStream(name) is { } stream) return stream;

        // Si no, el nombre sin el directorio del manifiesto.
        foreach (string res in assembly.GetManifestResourceNames())
            if (Strip(res) == name)
                return assembly.GetManifestResourceStream(res);
        // Null means no exact, prefixed or stripped name matched.
        return null;
    }

    // Lista de recursos de un ensamblado: primero los que llevan el prefijo, sin él; luego el resto
    // sin directorio, sin repetir.
    internal static string[] Names(Assembly assembly)
        => Names(assembly, null);

    internal static string[] Names(Assembly assembly, string prefix)
    {
        if (assembly == null) return Array.Empty<string>();
        string[] resources = assembly.GetManifestResourceNames();
        var names = new List<string>();
        var seen = new HashSet<string>();
        // Prefixed names are added first so they win over a stripped name that collides with them.
        if (prefix != null)
            for (int i = 0; i < resources.Length; i++)
                if (resources[i].StartsWith(prefix, StringComparison.Ordinal)
                    && seen.Add(resources[i].Substring(prefix.Length)))
                    names.Add(resources[i].Substring(prefix.Length));
        for (int i = 0; i < resources.Length; i++)
        {
            string key = Strip(resources[i]);
            if (seen.Add(key)) names.Add(key);
        }
        return names.ToArray();
    }

    // "MT.<algo>/resto" → "resto"; lo demás queda igual.
    internal static string Strip(string resource)
    {
        int slash = resource.IndexOf('/');
        // The slash must come after index 3, so a name like "MT./x" with nothing after the dot is
        // left whole.
        return slash > 3 && resource.StartsWith("MT.", StringComparison.Ordinal)
            ? resource.Substring(slash + 1) : resource;
    }
}
