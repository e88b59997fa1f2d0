/*
 * Builds in code the shared textures and materials for the body aura: a single-row atlas of
 * line-drawn glyphs and a soft spark sprite. Load does the work once. Release destroys everything
 * and clears the references, after which Load builds it again. GlyphCount also sets how many tiles
 * the aura's texture sheet expects.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Visuals
{
    internal static class ArcaneSigils
    {
        const int TileSize = 64;

        /// <summary>
        /// Each string is one glyph made of segments separated by ';'. Each segment is four
        /// integers x1,y1,x2,y2 in pixels inside a 64-pixel tile. Because SetPixels fills from the
        /// bottom row up, y counts up from the texture's bottom edge.
        /// </summary>
        static readonly string[] Glyphs =
        {
            "32,10,32,54;20,22,32,12;32,12,44,22;22,34,32,44;32,44,42,34;28,54,36,54",
            "18,18,32,8;32,8,46,18;18,18,32,32;32,32,46,18;32,32,32,54;24,46,32,54;32,54,40,46",
            "18,14,18,50;18,50,32,56;32,56,46,50;46,50,46,14;18,28,32,38;32,38,46,28;28,12,36,12",
            "16,32,32,12;32,12,48,32;48,32,32,52;32,52,16,32;24,32,40,32;32,24,32,40",
            "20,12,20,52;20,52,42,42;42,42,20,30;20,30,42,18;28,10,36,10;30,54,38,54",
            "14,20,32,32;32,32,50,20;14,44,32,32;32,32,50,44;32,10,32,54;24,16,32,10;32,10,40,16",
            "18,18,32,10;32,10,46,18;46,18,38,30;38,30,26,34;26,34,18,46;18,46,32,54;32,54,46,46;32,22,32,42",
            "16,14,32,26;32,26,48,14;32,26,32,54;20,42,32,34;32,34,44,42;26,52,32,58;32,58,38,52"
        };

        static Texture2D _atlas;
        static Texture2D _spark;

        internal static Material SparkMaterial
        {
            get;
            private set;
        }

        internal static int GlyphCount
        {
            get { return Glyphs.Length; }
        }

        internal static Material Material
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns early once Material exists, so repeated calls keep the first shader passed in.
        /// </summary>
        internal static void Load(Shader shader)
        {
            if (Material != null)
            {
                return;
            }

            // Places one 64-pixel tile per glyph side by side, so the eight glyphs make a 512 by
            // 64 texture.
            _atlas = new Texture2D(TileSize * GlyphCount, TileSize, TextureFormat.RGBA32, false);
            _atlas.name = "MT_ArcaneSigilAtlas";
            _atlas.wrapMode = TextureWrapMode.Clamp;
            _atlas.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[TileSize * GlyphCount * TileSize];
            for (int glyph = 0; glyph < GlyphCount; ++glyph)
            {
                string[] segments = Glyphs[glyph].Split(';');
                foreach (string segment in segments)
                {
                    string[] numbers = segment.Split(',');
                    Vector2 start = new Vector2(int.Parse(numbers[0]), int.Parse(numbers[1]));
                    Vector2 end = new Vector2(int.Parse(numbers[2]), int.Parse(numbers[3]));
                    Vector2 delta = end - start;
                    for (int y = 0; y < TileSize; ++y)
                    {
                        for (int x = 0; x < TileSize; ++x)
                        {
                            Vector2 point = new Vector2(x, y);
                            // Projects the pixel onto the segment and clamps the result to its
                            // ends, giving the distance to the segment itself rather than to the
                            // infinite line.
                            float projected = Mathf.Clamp01(Vector2.Dot(point - start, delta) / delta.sqrMagnitude);
                            float distance = Vector2.Distance(point, start + delta * projected);
                            // The stroke is at full alpha within 1.1 pixels and fades to zero at
                            // 2.1 pixels. A Gaussian glow adds 0.32 on the line and about 0.19 at
                            // 3 pixels.
                            float stroke = Mathf.Clamp01(2.1f - distance);
                            float glow = Mathf.Exp(-(distance * distance) / 18f) * 0.32f;
                            float alpha = Mathf.Clamp01(stroke + glow);
                            int index = y * _atlas.width + glyph * TileSize + x;
                            // Keeps the larger alpha across segments, so where strokes cross they
                            // do not add up past the strongest one.
                            if (alpha > pixels[index].a)
                            {
                                pixels[index] = new Color(1f, 1f, 1f, alpha);
                            }
                        }
                    }
                }
            }

            _atlas.SetPixels(pixels);
            // Builds no mipmaps and marks the texture no longer readable, which frees its CPU
            // copy; its pixels cannot be read or changed afterwards.
            _atlas.Apply(false, true);
            Material = new Material(shader);
            Material.name = "MT_ArcaneSigils";
            Material.mainTexture = _atlas;

            _spark = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            _spark.name = "MT_ArcaneStardust";
            _spark.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 32; ++y)
            {
                for (int x = 0; x < 32; ++x)
                {
                    // Maps pixel coordinates to -1..1 around the centre. The halo is a round
                    // Gaussian. The filament is a thin cross along both axes that fades toward the
                    // border and is added at 70% weight.
                    float horizontal = (x - 15.5f) / 15.5f;
                    float vertical = (y - 15.5f) / 15.5f;
                    float halo = Mathf.Exp(-(horizontal * horizontal + vertical * vertical) * 12f);
                    float filament = Mathf.Exp(-Mathf.Min(horizontal * horizontal, vertical * vertical) * 280f) *
                        Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(Mathf.Abs(horizontal), Mathf.Abs(vertical))), 2f);
                    _spark.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(halo + filament * 0.7f)));
                }
            }
            _spark.Apply(false, true);
            // Copies the glyph material's shader and settings, then swaps in the spark texture.
            SparkMaterial = new Material(Material)
            {
                name = "MT_ArcaneStardust",
                mainTexture = _spark
            };
        }

        /// <summary>
        /// Destroys both materials and both textures and nulls them, so a later Load builds fresh
        /// ones.
        /// </summary>
        internal static void Release()
        {
            if (Material != null)
            {
                UnityEngine.Object.Destroy(Material);
            }
            if (_atlas != null)
            {
                UnityEngine.Object.Destroy(_atlas);
            }
            if (SparkMaterial != null)
            {
                UnityEngine.Object.Destroy(SparkMaterial);
            }
            if (_spark != null)
            {
                UnityEngine.Object.Destroy(_spark);
            }

            SparkMaterial = null;
            _spark = null;
            Material = null;
            _atlas = null;
        }
    }
}
