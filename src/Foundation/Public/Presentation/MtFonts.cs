using UnityEngine;

namespace PRIRONOR.Foundation.Public.Presentation;

/// <summary>
/// Resolves Valheim's Norse text assets, preferring the bold weight and falling
/// back to its regular face.
/// <para>
/// Family matching deliberately uses the loaded assets' name prefixes, ignoring
/// case, so instanced copies such as <c>Norsebold SDF (Instance)</c> still match.
/// Resolution is lazy and retried every few seconds while nothing has been found.
/// </para>
/// </summary>
public static class MtFonts
{
    /// <summary>
    /// "Norsebold" is searched first; the plain "Norse" prefix would also match bold names, so the
    /// order sets the bold preference.
    /// </summary>
    private static readonly string[] NorsePrefixes = { "Norsebold", "Norse" };

    private static Font? _norse;
    private static TMPro.TMP_FontAsset? _norseTmp;
    private static float _nextSearch;
    private static float _nextTmpSearch;

    /// <summary>The Norse font used by non-Unity UI surfaces.</summary>
    public static Font? Text()
    {
        return Norse();
    }

    /// <summary>The Norse font for non-Unity UI surfaces; may be null on pruned servers.</summary>
    public static Font? Norse()
    {
        if (_norse != null)
        {
            return _norse;
        }

        // A failed search is repeated at most once every 5 seconds of real time, because
        // FindObjectsOfTypeAll is costly.
        if (Time.realtimeSinceStartup < _nextSearch)
        {
            return null;
        }

        _nextSearch = Time.realtimeSinceStartup + 5f;
        var fonts = UnityEngine.Resources.FindObjectsOfTypeAll<Font>();

        foreach (var prefix in NorsePrefixes)
        {
            // The loop stops as soon as a match is found, so the earliest font in the array wins
            // for a prefix.
            for (var i = 0; i < fonts.Length && _norse == null; i++)
            {
                var candidate = fonts[i];

                if (candidate != null && candidate.name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    _norse = candidate;
                }
            }
        }

        return _norse;
    }

    /// <summary>The Norse TextMeshPro asset (its material is what renders TMP labels).</summary>
    public static TMPro.TMP_FontAsset? Tmp()
    {
        // TMP falls back to its missing-glyph material when the material is
        // null, rendering labels as black boxes. Require both pieces.
        if (_norseTmp != null && _norseTmp.material != null)
        {
            return _norseTmp;
        }

        if (Time.realtimeSinceStartup < _nextTmpSearch)
        {
            return null;
        }

        _nextTmpSearch = Time.realtimeSinceStartup + 5f;
        var fonts = UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>();

        foreach (var prefix in NorsePrefixes)
        {
            for (var i = 0; i < fonts.Length && _norseTmp == null; i++)
            {
                var candidate = fonts[i];

                // An asset without a material is skipped, so a TMP asset is only cached with its
                // material.
                if (candidate != null && candidate.material != null
                    && candidate.name.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    _norseTmp = candidate;
                }
            }
        }

        return _norseTmp;
    }
}
