/*
 * Builds small procedural textures on the CPU, each cached in a static field so only the first
 * call pays for the pixel loop. Each builder maps every pixel centre to coordinates, computes an
 * alpha (and, for the leaf, a tint), writes it with SetPixel and uploads with Apply. The arrow and
 * plus glyphs share one builder, switched by a flag. All textures carry HideAndDontSave, so they
 * stay out of the scene and survive scene loads.
 */
using UnityEngine;

namespace PRIRONOR.Weapons.Presentation
{
    /// <summary>Texturas procedurales de los efectos de técnica.</summary>
    internal static class SwordVisualTextures
    {
        /// <summary>
        /// Null until first request; Unity's overloaded == also treats a destroyed texture as null,
        /// so the accessor would rebuild it.
        /// </summary>
        private static Texture2D _point;
        private static Texture2D _ribbon;
        private static Texture2D _arrowGlyph;
        private static Texture2D _plusGlyph;
        private static Texture2D _leaf;
        private static Texture2D _shard;

        // Cada glifo de la cuenta tiene su propia imagen.
        internal static Texture2D ArrowGlyph()
        {
            // The first call builds the texture; later calls return the same instance.
            return _arrowGlyph != null ? _arrowGlyph : _arrowGlyph = Glyph(arrow: true);
        }

        internal static Texture2D PlusGlyph()
        {
            return _plusGlyph != null ? _plusGlyph : _plusGlyph = Glyph(arrow: false);
        }

        private static Texture2D Glyph(bool arrow)
        {
            // A 32x32 grid, sampled in a -1..1 square with y pointing up.
            const int S = 32;
            Texture2D t = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                name = arrow ? "MT_FletchingArrow" : "MT_FletchingPlus",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };

            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // The pixel centre maps to -1..1: x = 0 gives (0.5/32)*2-1 = -0.96875, and x =
                    // 31 gives 0.96875, so no sample lies exactly on the border.
                    float u = ((x + 0.5f) / S) * 2f - 1f;
                    float v = ((y + 0.5f) / S) * 2f - 1f;
                    bool on;
                    if (arrow)
                    {
                        // Astil, punta y plumas.
                        bool shaft = Mathf.Abs(u) <= 0.075f && v >= -0.8f && v <= 0.45f;
                        // The head is a triangle: at v = 0.15 its half-width is 0.75*0.65 =
                        // 0.4875, narrowing to zero at v = 0.9.
                        bool head = v >= 0.15f && v <= 0.9f && Mathf.Abs(u) <= (0.9f - v) * 0.65f;
                        // Two slanted bands below the shaft: at |u| = 0.2 the band centre is v =
                        // -0.7+0.16 = -0.54, and it is 0.11 thick on each side.
                        bool fletch = Mathf.Abs(u) >= 0.06f && Mathf.Abs(u) <= 0.32f
                            && Mathf.Abs(v - (-0.7f + Mathf.Abs(u) * 0.8f)) <= 0.11f;
                        on = shaft || head || fletch;
                    }
                    else
                    {
                        // Two crossed bars, each 0.13 half-thick and 0.64 half-long.
                        on = (Mathf.Abs(u) <= 0.13f && Mathf.Abs(v) <= 0.64f)
                            || (Mathf.Abs(v) <= 0.13f && Mathf.Abs(u) <= 0.64f);
                    }

                    // Alpha is either 0 or 1, which gives hard glyph edges.
                    t.SetPixel(x, y, on ? Color.white : Color.clear);
                }
            }

            // No mipmap update, and the second argument marks the texture no longer readable,
            // freeing its CPU copy so later SetPixel calls on it would fail.
            t.Apply(false, true);
            return t;
        }

        /// <summary>Cinta de viento: opaca en el centro y difuminada hacia arriba y abajo.</summary>
        internal static Texture2D Ribbon()
        {
            if (_ribbon != null)
            {
                return _ribbon;
            }

            // Four columns are enough because the profile varies only along y.
            const int H = 32;
            const int W = 4;
            _ribbon = new Texture2D(W, H, TextureFormat.RGBA32, false)
            {
                name = "MT_AirRibbon",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < H; y++)
            {
                // Distance from the vertical centre, normalized: y = 15 gives 0.03125, y = 0 gives
                // 0.96875.
                float t = Mathf.Abs((y + 0.5f) / (H * 0.5f) - 1f);
                // Squared falloff: at t = 0.5 the alpha is 0.25.
                float a = Mathf.Pow(Mathf.Clamp01(1f - t), 2f);
                for (int x = 0; x < W; x++)
                {
                    _ribbon.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }

            // Unlike the glyphs, this texture stays readable after upload.
            _ribbon.Apply();
            return _ribbon;
        }

        public static Texture2D Point()
        {
            if (_point != null)
            {
                return _point;
            }

            const int S = 32;
            const float R = S * 0.5f;
            _point = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                name = "MT_Punto",
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    // Distance from the centre (15.5, 15.5) divided by the radius 16; corner
                    // pixels exceed 1 and end fully transparent.
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2(R - 0.5f, R - 0.5f)) / R;
                    float a = Mathf.Clamp01(1f - d);
                    // Squaring the alpha softens the rim: halfway out, d = 0.5 gives 0.25.
                    _point.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }

            _point.Apply();
            return _point;
        }

        /// <summary>Hoja de sauce: dos curvas que se cierran en punta, sólida en el centro.</summary>
        public static Texture2D Leaf()
        {
            if (_leaf != null)
            {
                return _leaf;
            }

            const int S = 32;
            _leaf = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                name = "MT_Leaf",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float u = ((x + 0.5f) / S) * 2f - 1f;   // a lo ancho, -1..1
                    float v = ((y + 0.5f) / S) * 2f - 1f;   // a lo largo, -1..1
                    // Anchura que se abre en el centro y se cierra en ambos extremos.
                    float halfWidth = 0.55f * (1f - v * v);
                    // t is 0 on the centre line and 1 at the edge; the 0.01 floor keeps the
                    // divisor positive as halfWidth shrinks toward the tips.
                    float t = Mathf.Abs(u) / Mathf.Max(0.01f, halfWidth);
                    // Times 4 makes the interior solid and fades only the outer quarter (t = 0.8
                    // gives 0.8); the |v| test clears only rows 0 and 31, where |v| = 0.96875.
                    float a = Mathf.Clamp01((1f - t) * 4f) * (Mathf.Abs(v) < 0.95f ? 1f : 0f);
                    // El nervio central es un poco más claro.
                    float rim = Mathf.Abs(u) < 0.05f ? 1.3f : 1f;
                    // Only the two centre columns (u = ±0.03125) get the 1.3 boost; the green
                    // channel reaches 1.04 there.
                    _leaf.SetPixel(x, y, new Color(0.45f * rim, 0.8f * rim, 0.3f * rim, a));
                }
            }

            _leaf.Apply();
            return _leaf;
        }

        /// <summary>Cristal afilado: rombo con las aristas duras, algo de luz al centro.</summary>
        public static Texture2D Shard()
        {
            if (_shard != null)
            {
                return _shard;
            }

            const int S = 32;
            _shard = new Texture2D(S, S, TextureFormat.RGBA32, false)
            {
                name = "MT_Shard",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float u = ((x + 0.5f) / S) * 2f - 1f;
                    float v = ((y + 0.5f) / S) * 2f - 1f;
                    // Distancia de NORMA 1, no el círculo de Point(): el cristal tiene aristas.
                    float d = Mathf.Abs(u) + Mathf.Abs(v) / 0.45f;
                    float a = Mathf.Clamp01(1f - d);
                    // Smoothstep on the alpha: 0.5 stays 0.5, and 0.25 becomes 0.15625.
                    a = a * a * (3f - 2f * a);
                    _shard.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }

            _shard.Apply();
            return _shard;
        }
    }
}
