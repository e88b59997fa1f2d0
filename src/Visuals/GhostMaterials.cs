/*
 * Builds tinted translucent materials for ghost silhouettes. On the first Create or
 * CreateDistortion, Load looks up a fallback shader and two bundled materials, once only. Create
 * copies the bundled template, or builds a material from the fallback shader with a white texture.
 * CreateDistortion uses its own bundled material and falls back to Create. Both tint through
 * SetTint and return materials flagged HideAndDontSave.
 */
using UnityEngine;

namespace PRIRONOR.Visuals
{
    // Tinted translucent materials for ghost silhouettes, falling back to a
    // built-in particle shader when the bundled material is unavailable.
    internal static class GhostMaterials
    {
        /// <summary>
        /// Shaders may expose either colour property, so SetTint writes whichever ones exist.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int TintId = Shader.PropertyToID("_TintColor");

        private static Material _template;
        private static Material _distortion;
        private static Shader _fallback;
        /// <summary>
        /// Load runs only once; a material missing at that moment stays null afterwards.
        /// </summary>
        private static bool _tried;

        internal static Material Create(Color color)
        {
            Load();
            Material material;
            if (_template != null)
            {
                material = new Material(_template);
            }
            else if (_fallback != null)
            {
                material = new Material(_fallback);
                // Particle shaders multiply by the texture, so plain white keeps the tint colour
                // unchanged.
                material.mainTexture = Texture2D.whiteTexture;
            }
            else
            {
                material = null;
            }

            // Null when neither the template nor any of the three shaders was found.
            if (material == null)
            {
                return null;
            }

            // HideAndDontSave objects are neither shown nor unloaded with scenes, so whoever calls
            // must destroy them.
            material.hideFlags = HideFlags.HideAndDontSave;
            SetTint(material, color);
            return material;
        }

        internal static Material CreateDistortion(Color color)
        {
            Load();
            if (_distortion == null)
            {
                // Without the distortion material, a plain ghost material is returned instead.
                return Create(color);
            }

            Material material = new Material(_distortion)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            SetTint(material, color);
            return material;
        }

        internal static void SetTint(Material material, Color color)
        {
            if (material == null)
            {
                return;
            }

            if (material.HasProperty(ColorId))
            {
                material.SetColor(ColorId, color);
            }

            if (material.HasProperty(TintId))
            {
                material.SetColor(TintId, color);
            }
        }

        private static void Load()
        {
            if (_tried)
            {
                return;
            }

            _tried = true;
            // Shaders are tried in this order, and the first one found is used.
            _fallback = Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                ?? Shader.Find("Sprites/Default")
                ?? Shader.Find("Unlit/Transparent");
            _template = VisualBundles.Material("MT_GhostSilhouette", "mt_ghost");
            _distortion = VisualBundles.Material("MT_EchoDistortion", "mt_ghost");
        }
    }
}
