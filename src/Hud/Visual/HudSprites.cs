/*
 * Supplies sprites for the HUD from three sources: shapes generated in code, named images from
 * embedded PNG resources or IconService, and pieces cut out of atlas images by name. Each
 * generated sprite is built on first access and kept in its own static field. Loaded and sliced
 * sprites go into the shared Cache keyed by name. Failed lookups are cached there as null, so a
 * missing name is searched only once. Textures and sprites created here are flagged
 * HideAndDontSave, which keeps them out of the hierarchy and away from unused-asset unloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Hud.Visual
{
    internal static class HudSprites
    {
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();
        private static Sprite _white;
        private static Sprite _roundedBorder;
        private static Sprite _selectedBorder;

        /// <summary>
        /// A 1×1 white sprite used as a solid fill; Image.color tints it to any color.
        /// </summary>
        public static Sprite White
        {
            get
            {
                if (_white != null) return _white;
                var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.SetPixel(0, 0, Color.white);
                texture.Apply();
                _white = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f),
                    new Vector2(0.5f, 0.5f), 100f);
                _white.name = "HudWhite";
                _white.hideFlags = HideFlags.HideAndDontSave;
                return _white;
            }
        }

        /// <summary>
        /// A 32 px rounded-rectangle outline, about 2 px thick with 7 px corner curves, nine-sliced
        /// so it can scale.
        /// </summary>
        public static Sprite RoundedBorder
        {
            get
            {
                if (_roundedBorder != null) return _roundedBorder;
                var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color32[32 * 32];
                for (var y = 0; y < 32; y++)
                    for (var x = 0; x < 32; x++)
                    {
                        // Clamping the pixel center into [7,25] gives the nearest point of the
                        // inner rectangle, and distance minus 7 is the signed distance to the
                        // outline. For pixel (0,0), the center (0.5,0.5) is nearest (7,7), at
                        // distance 9.19, so radius is 2.19.
                        var cx = Mathf.Clamp(x + .5f, 7f, 25f);
                        var cy = Mathf.Clamp(y + .5f, 7f, 25f);
                        var radius = Mathf.Sqrt(
                            (x + .5f - cx) * (x + .5f - cx) +
                            (y + .5f - cy) * (y + .5f - cy)) - 7f;
                        // The product of two soft edges is opaque for radius between -1.5 and -0.5
                        // and fades to zero at -2.5 and 0.5. Radius -1 gives alpha 1, while the
                        // middle pixel (15,15), at radius -7, gives 0.
                        var alpha = Mathf.Clamp01(.5f - radius)
                            * Mathf.Clamp01(radius + 2f + .5f);
                        pixels[y * 32 + x] = new Color32(255, 255, 255,
                            (byte)(255f * alpha));
                    }
                texture.SetPixels32(pixels);
                texture.Apply();
                // A 10 px border on every side covers the 7 px curved corners, so slicing
                // stretches only the straight edges.
                _roundedBorder = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f),
                    new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.Tight,
                    new Vector4(10f, 10f, 10f, 10f));
                _roundedBorder.hideFlags = HideFlags.HideAndDontSave;
                return _roundedBorder;
            }
        }

        public static Sprite SelectedBorder
        {
            get
            {
                if (_selectedBorder != null) return _selectedBorder;
                var texture = new Texture2D(48, 48, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                var pixels = new Color32[48 * 48];
                // With the offset of 9 below, the outline sits at 6 and 42, which leaves a 6 px
                // margin for the outward glow.
                const float inner = 15f, outer = 33f;
                for (var y = 0; y < 48; y++)
                    for (var x = 0; x < 48; x++)
                    {
                        var cx = Mathf.Clamp(x + .5f, inner, outer);
                        var cy = Mathf.Clamp(y + .5f, inner, outer);
                        var radius = Mathf.Sqrt(
                            (x + .5f - cx) * (x + .5f - cx) +
                            (y + .5f - cy) * (y + .5f - cy)) - 9f;
                        // The line is opaque for radius between -4.5 and -0.5. Outside it, the
                        // glow fades from 0.45 at radius 0 to 0 at radius 5, and the larger of the
                        // two wins; radius 2 gives 0.6 × 0.45 = 0.27.
                        var line = Mathf.Clamp01(.5f - radius) * Mathf.Clamp01(radius + 4f + .5f);
                        var glow = radius > 0f ? Mathf.Clamp01(1f - radius / 5f) * .45f : 0f;
                        pixels[y * 48 + x] = new Color32(255, 255, 255,
                            (byte)(255f * Mathf.Max(line, glow)));
                    }
                texture.SetPixels32(pixels);
                // Uploads without mipmaps and marks the texture no longer readable, which drops
                // its CPU-side pixel copy.
                texture.Apply(false, true);
                _selectedBorder = Sprite.Create(texture, new Rect(0f, 0f, 48f, 48f),
                    new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.Tight,
                    new Vector4(18f, 18f, 18f, 18f));
                _selectedBorder.hideFlags = HideFlags.HideAndDontSave;
                return _selectedBorder;
            }
        }

        /// <summary>
        /// Two piece names map to standalone images; unknown names, or a missing atlas, give null.
        /// Slices are cached under "bar_" + piece, so each rectangle is cut from the atlas once and
        /// shares the atlas texture.
        /// </summary>
        public static Sprite Bar(string piece)
        {
            if (piece == "mk_integrity") return Get("hud_mk_integrity");
            if (piece == "touki_mastered") return Get("hud_touki_mastered");
            var key = "bar_" + piece;
            if (Cache.TryGetValue(key, out var cached)) return cached;
            var atlas = Get("hud_bars_v1");
            if (atlas == null) return null;
            Rect rect;
            var border = Vector4.zero;
            // Rectangles are in atlas pixels measured from the top-left, and Slice flips them.
            // Only "marco" gets a nine-slice border, given as left, bottom, right, top.
            switch (piece)
            {
                case "marco":
                    rect = new Rect(35, 122, 732, 157);
                    border = new Vector4(89, 39, 90, 38);
                    break;
                case "fondo":
                    rect = new Rect(830, 162, 642, 79);
                    break;
                case "vida":
                    rect = new Rect(54, 384, 660, 72);
                    break;
                case "estamina":
                    rect = new Rect(822, 384, 660, 72);
                    break;
                case "toki":
                    rect = new Rect(54, 608, 660, 70);
                    break;
                case "mana":
                    rect = new Rect(822, 608, 660, 70);
                    break;
                case "fuego":
                    rect = new Rect(39, 748, 714, 212);
                    break;
                case "chispas":
                    rect = new Rect(805, 779, 685, 179);
                    break;
                default:
                    return null;
            }
            var piece_sprite = Slice(atlas.texture, rect, key, border);
            Cache[key] = piece_sprite;
            return piece_sprite;
        }

        public static Sprite Nordico(string piece)
        {
            var key = "nordico_" + piece;
            if (Cache.TryGetValue(key, out var cached)) return cached;
            // Falls back to the second atlas when the first cannot be loaded; both use the same
            // rectangles below.
            var atlas = Get("hud_nordic_valheim");
            if (atlas == null) atlas = Get("hud_nordic_atlas");
            if (atlas == null) return null;
            Rect rect;
            switch (piece)
            {
                case "estamina":
                    rect = new Rect(16, 84, 740, 114);
                    break;
                case "vida":
                    rect = new Rect(776, 84, 744, 114);
                    break;
                case "toki":
                    rect = new Rect(16, 230, 740, 114);
                    break;
                case "mana":
                    rect = new Rect(776, 230, 744, 114);
                    break;
                case "casilla":
                    rect = new Rect(46, 380, 200, 194);
                    break;
                case "placa":
                    rect = new Rect(406, 445, 720, 114);
                    break;
                case "izquierda":
                    rect = new Rect(21, 581, 330, 397);
                    break;
                case "derecha":
                    rect = new Rect(378, 581, 331, 396);
                    break;
                case "barra":
                    rect = new Rect(714, 811, 803, 133);
                    break;
                default:
                    return null;
            }
            var piece_sprite = Slice(atlas.texture, rect, key, Vector4.zero);
            Cache[key] = piece_sprite;
            return piece_sprite;
        }

        /// <summary>
        /// Searches, in order, the cache, the embedded resource
        /// "PRIRONOR.Hud.Assets.&lt;name&gt;.png", IconService's action sprite and then its icon
        /// texture; whatever is found, or null, is cached under name. The border only matters on
        /// the first load of a name.
        /// </summary>
        public static Sprite Get(string name, float border = 0f)
        {
            if (Cache.TryGetValue(name, out var cached)) return cached;
            using (var stream = ModuleResources.Open(Assembly.GetExecutingAssembly(),
                "PRIRONOR.Hud.Assets." + name + ".png"))
            {
                if (stream == null)
                {
                    var shared_sprite = IconService.GetActionSprite(name);
                    if (shared_sprite != null)
                    {
                        Cache[name] = shared_sprite;
                        return shared_sprite;
                    }
                    var shared = IconService.GetIcon(name);
                    if (shared != null)
                    {
                        var iconSprite = Sprite.Create(shared, new Rect(0f, 0f,
                            shared.width, shared.height), new Vector2(0.5f, 0.5f), 100f);
                        iconSprite.name = name;
                        Cache[name] = iconSprite;
                        return iconSprite;
                    }
                    Cache[name] = null;
                    return null;
                }

                // Loops because Stream.Read may return fewer bytes than requested, and stops if
                // the stream ends early.
                var bytes = new byte[stream.Length];
                var read = 0;
                while (read < bytes.Length)
                {
                    var count = stream.Read(bytes, read, bytes.Length - read);
                    if (count <= 0) break;
                    read += count;
                }

                // A 2×2 placeholder; LoadImage resizes the texture to the PNG's dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                if (!ImageConversion.LoadImage(texture, bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    Cache[name] = null;
                    return null;
                }
                // The border is capped at half the smaller side minus 1, so opposite slices never
                // meet; a 40×30 image asked for border 20 gets 14.
                var clamped = Mathf.Min(border, Mathf.Min(texture.width, texture.height) / 2f - 1f);
                var rect = new Rect(0f, 0f, texture.width, texture.height);
                var sprite = Sprite.Create(texture, rect, new Vector2(0.5f, 0.5f), 100f, 0u,
                    SpriteMeshType.Tight, clamped > 0f
                        ? new Vector4(clamped, clamped, clamped, clamped) : Vector4.zero);
                sprite.name = name;
                sprite.hideFlags = HideFlags.HideAndDontSave;
                Cache[name] = sprite;
                return sprite;
            }
        }

        /// <summary>
        /// Sprite rects start at the texture's bottom-left, so y is flipped. In a texture 1024 px
        /// tall, y 122 with height 157 becomes 1024 − 122 − 157 = 745.
        /// </summary>
        private static Sprite Slice(Texture2D tex, Rect r, string name, Vector4 border)
        {
            r.y = tex.height - r.y - r.height;
            var sprite = Sprite.Create(tex, r, new Vector2(0.5f, 0.5f), 100f, 0u,
                SpriteMeshType.Tight, border);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
