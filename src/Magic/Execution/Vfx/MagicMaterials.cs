/*
 * Caches shared particle materials and shaders for the magic effects, and builds a procedural soft
 * dot texture. It also creates per-call tinted materials cloned from a particle material found on
 * existing effect prefabs. Materials from Particles and the dot texture are owned here and
 * destroyed by Cleanup. Materials from New are not tracked, so the caller owns them. Counted
 * reports each material created here to the profiler.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Presentation.Gravity;
using PRIRONOR.Magic.Presentation.Water;
using PRIRONOR.Magic.Runtime;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    internal static class MagicMaterials
    {
        private static readonly Dictionary<long, Material> Shared = new Dictionary<long, Material>();
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        internal static Material Counted(Material material) { MagicProfiler.CountMaterial(); return material; }
        /// <summary>
        /// Only hits are cached, so a shader that is not found is looked up again on every call. An
        /// entry whose shader was destroyed is also replaced on the next call.
        /// </summary>
        internal static Shader FindShader(string name)
        {
            if (Shaders.TryGetValue(name, out var cached) && cached != null) return cached;
            var found = Shader.Find(name);
            if (found != null) Shaders[name] = found;
            return found;
        }
        internal static Material Particles(bool additive, Texture texture, int queue = -1)
        {
            // The key packs the texture instance ID shifted by 20, queue+1 shifted by 1, and the
            // additive bit. For example, ID 5, queue 3000 and additive give 5242880 ^ 6002 ^ 1 =
            // 5248883; queue -1 contributes 0.
            var key = (((long)(texture != null ? texture.GetInstanceID() : 0)) << 20) ^ ((long)(queue + 1) << 1) ^ (additive ? 1L : 0L);
            if (Shared.TryGetValue(key, out var cached) && cached != null) return cached;
            // Falls back to Sprites/Default when the legacy particle shader is missing.
            // DontUnloadUnusedAsset keeps the shared material from being unloaded as unused.
            var material = Counted(new Material(FindShader(additive ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended") ?? FindShader("Sprites/Default"))
            {
                mainTexture = texture, hideFlags = HideFlags.DontUnloadUnusedAsset
            });
            // A queue of -1 keeps the shader's default render queue.
            if (queue >= 0) material.renderQueue = queue;
            Shared[key] = material;
            return material;
        }

        private static Texture2D _dot;
        internal static Texture2D Dot()
        {
            if (_dot != null) return _dot;
            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                name = "MT_Magic_Dot", hideFlags = HideFlags.HideAndDontSave | HideFlags.NotEditable
            };
            // Alpha is (1 - distance/16)² around the grid center 15.5, clamped at 0. Pixel (15,15)
            // lies about 0.71 from the center, giving d ≈ 0.044 and alpha ≈ 0.91. Corner (0,0)
            // lies about 21.9 away, giving alpha 0.
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                    float a = Mathf.Clamp01(1f - d);
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            _dot.Apply();
            return _dot;
        }

        internal static Texture2D Tex(string name) => IconService.GetIcon(name);

        /// <summary>
        /// Shaders are left cached. _template is only dropped, not destroyed, because it is a
        /// prefab's shared material.
        /// </summary>
        internal static void Cleanup()
        {
            foreach (var material in Shared.Values) if (material != null) UnityEngine.Object.Destroy(material);
            Shared.Clear();
            if (_dot != null) UnityEngine.Object.Destroy(_dot);
            _dot = null;
            _template = null;
        }


        private static Material _template;
        internal static Material New(Texture2D texture, Color? tint = null)
        {
            // Uses the first listed prefab that has a particle renderer with a textured shared
            // material; later names are tried only when earlier ones give none. While nothing is
            // found, the search repeats on every call and Sprites/Default is used.
            if (_template == null)
            {
                string[] names = { "fx_fireball_staff_explosion", "vfx_Potion_health_medium", "fx_DvergerMage_Support_hit" };
                for (int n = 0; n < names.Length && _template == null; n++)
                {
                    var source = MagicFx.Prefab(names[n]);
                    if (source == null) continue;
                    foreach (var ps in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
                        if (ps.sharedMaterial != null && ps.sharedMaterial.mainTexture != null)
                        { _template = ps.sharedMaterial; break; }
                }
            }
            Material material = _template != null ? Counted(new Material(_template)) : Counted(new Material(FindShader("Sprites/Default")));
            if (texture != null) material.mainTexture = texture;
            // Sets the tint on whichever color property the shader has, defaulting to white when
            // tint is null.
            if (material.HasProperty("_TintColor")) material.SetColor("_TintColor", tint ?? Color.white);
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint ?? Color.white);
            return material;
        }
    }
}
