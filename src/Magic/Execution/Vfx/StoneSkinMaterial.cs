/*
 * Lazily loads the Stone Skin material from an asset bundle embedded in the assembly and keeps the
 * bundle and the material in statics, so the bundle is read from the resource stream only until it
 * loads. Callers receive the cached template itself and therefore share one Material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    // The Stone Skin gilded material, loaded from the embedded asset
    // bundle; null when it is missing or its shader is unsupported.
    internal static class StoneSkinMaterial
    {
        private static AssetBundle _bundle;
        private static Material _template;
        internal static Material Load()
        {
            if (_template != null)
                return _template.shader != null && _template.shader.isSupported ? _template : null;
            if (_bundle == null)
            {
                using Stream bundleStream = ModuleResources.Open(
                    typeof(StoneSkinMaterial).Assembly,
                    "PRIRONOR.Magic.mt_stone_skin");
                // A missing resource returns null without a warning; a later call tries again.
                if (bundleStream == null) return null;
                using MemoryStream memory = new MemoryStream();
                bundleStream.CopyTo(memory);
                _bundle = AssetBundle.LoadFromMemory(memory.ToArray());
            }
            if (_bundle != null)
                _template = _bundle.LoadAsset<Material>(
                    "MT_StoneSkinGilded");
            // While the material stays unavailable, each call tries LoadAsset again and logs the
            // warning again.
            if (_template == null || _template.shader == null
                || !_template.shader.isSupported)
            {
                UnityEngine.Debug.LogWarning(
                    "PRIRONOR.Magic: Stone Skin gilded material unavailable.");
                return null;
            }
            return _template;
        }
    }
}
