/*
 * Builds tinted ghost materials, preferring materials from the shared VFX bundle and falling back
 * to a built-in transparent shader. Load runs once on first use. Create and CreateDistortion
 * return new material instances that the caller owns.
 */
using UnityEngine;

namespace PRIRONOR.Visuals;

/// <summary>Cloned template material with the rim shader; alpha-blended fallback.</summary>
internal static class GhostSilhouette
{
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int TintId = Shader.PropertyToID("_TintColor");
    private static Material? _template, _distortion;
    private static Shader? _fallback;
    private static bool _tried;

    internal static Material? Create(Color color)
    {
        Load();
        // Tries the template first, then the fallback shader with a white texture, and returns
        // null when neither loaded.
        Material? material = _template != null
            ? new Material(_template)
            : _fallback != null ? new Material(_fallback) { mainTexture = Texture2D.whiteTexture }
            : null;
        if (material == null) return null;
        // HideAndDontSave keeps the copy out of scenes and saving, so the caller must destroy it.
        material.hideFlags = HideFlags.HideAndDontSave;
        SetTint(material, color);
        return material;
    }

    internal static Material? CreateDistortion(Color color)
    {
        Load();
        if (_distortion == null) return Create(color);
        var material = new Material(_distortion) { hideFlags = HideFlags.HideAndDontSave };
        SetTint(material, color);
        return material;
    }

    internal static void SetTint(Material material, Color color)
    {
        if (material == null) return;
        if (material.HasProperty(ColorId)) material.SetColor(ColorId, color);
        // Both colour properties are set because particle-style shaders tint through _TintColor
        // rather than _Color.
        if (material.HasProperty(TintId)) material.SetColor(TintId, color);
    }

    private static void Load()
    {
        if (_tried) return;
        // The flag is set before loading, so a failed load is not retried.
        _tried = true;
        _fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
        _template = SharedVfxBundle.Material("MT_GhostSilhouette");
        _distortion = SharedVfxBundle.Material("MT_EchoDistortion");
    }
}
