/*
 * Loads PNG icons for this module through ModuleResources, opening the path "Icons/<name>.png" in
 * this assembly, and turns each into a centered sprite at 100 pixels per unit. Results are cached
 * by name, so each icon is read and decoded at most once.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    /// <summary>Mängu ikoonid moodulist: png manifestist Icons/ all, laetuna uuesti kasutamiseks.</summary>
    internal static class SevenPowersIcons
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        internal static Sprite Get(string name)
        {
            // Failed loads are cached as null too, so a missing icon logs its warning once and
            // later calls return null straight away.
            if (Cache.TryGetValue(name, out var sprite)) return sprite;
            return Cache[name] = Load(name);
        }

        /// <summary>
        /// Unity's overloaded != treats a destroyed sprite as null, so this returns null rather
        /// than reading a dead texture.
        /// </summary>
        internal static Texture2D Texture(string name) => Get(name) is Sprite sprite && sprite != null ? sprite.texture : null;

        private static Sprite Load(string name)
        {
            using (var stream = ModuleResources.Open(typeof(SevenPowersIcons).Assembly, "Icons/" + name + ".png"))
            using (var buffer = new MemoryStream())
            {
                if (stream == null) { Debug.LogWarning("[MT.SevenPowers] Missing icon " + name); return null; }
                stream.CopyTo(buffer);
                // LoadImage replaces the 2×2 size with the image's own dimensions, so the sprite
                // rect below uses the real width and height.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                if (!texture.LoadImage(buffer.ToArray()))
                {
                    // A failed decode destroys the texture so it does not stay alive with no
                    // sprite using it.
                    Object.Destroy(texture);
                    return null;
                }
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = name;
                return sprite;
            }
        }
    }
}
