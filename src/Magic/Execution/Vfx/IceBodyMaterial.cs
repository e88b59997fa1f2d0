using System.IO;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

// Loads the compiled ice material + shader from the embedded bundle. If the shader
// is missing or unsupported, no material is returned.
internal static class IceBodyMaterial {
    private static AssetBundle _bundle;
    private static Material _material;

    /// <summary>
    /// The material is built once and cached; a failed load returns null and is tried again on the
    /// next call.
    /// </summary>
    internal static Material Load() {
        if (_material != null) return _material;
        if (_bundle == null) {
            using Stream stream = ModuleResources.Open(typeof(IceBodyMaterial).Assembly, "PRIRONOR.Magic.mt_ice_body");
            // A missing resource leaves _bundle null, so a later call will try to open it again.
            if (stream == null) return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
        }
        var source = _bundle != null ? _bundle.LoadAsset<Material>("MT_IceBody") : null;
        // An unsupported shader yields null so that no shell is drawn instead of a broken
        // material.
        if (source == null || source.shader == null || !source.shader.isSupported) return null;
        _material = MagicMaterials.Counted(new Material(source) { hideFlags = HideFlags.HideAndDontSave });
        return _material;
    }

    // Releases the cached ice shell material.
    internal static void Cleanup() {
        // The bundle stays loaded; only the material copy is released.
        if (_material != null) Object.Destroy(_material);
        _material = null;
    }
}
