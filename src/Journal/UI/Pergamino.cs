/*
 * Generates two procedural textures and caches each on first access. Pagina is a parchment page:
 * the base Color shaded by Perlin noise and pulled toward brown in blotches and near its edges.
 * Cuero is a dark brown leather noise. Each is rebuilt only when its cached texture compares equal
 * to null.
 */
using UnityEngine;

namespace PRIRONOR.Journal.UI
{
    internal static class Pergamino
    {
        public static readonly Color Color = new Color(0.90f, 0.83f, 0.68f);
        private static Texture2D _pagina, _cuero;

        public static Texture2D Pagina
        {
            get
            {
                if (_pagina != null) return _pagina;
                const int ancho = 512, alto = 640;
                _pagina = new Texture2D(ancho, alto, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp
                };
                Color[] colors = new Color[ancho * alto];
                for (int y = 0; y < alto; y++)
                for (int x = 0; x < ancho; x++)
                {
                    float u = x / (float)ancho, v = y / (float)alto;
                    float noise = Mathf.PerlinNoise(u * 6f, v * 6f) * 0.6f + Mathf.PerlinNoise(u * 28f + 7f, v * 28f + 3f) * 0.4f;
                    // Blotches appear only where low-frequency noise exceeds 0.62. The result is
                    // scaled by 1.6, so the strongest blotch weight is about 0.61.
                    float gangas = Mathf.Clamp01(Mathf.PerlinNoise(u * 2.2f + 11f, v * 2.2f + 5f) - 0.62f) * 1.6f;
                    float borde = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
                    // borde is the UV distance to the nearest edge, and oculto fades from 1 at the
                    // edge to 0 at 9% inward. At x = 23 of 512, u is about 0.045, borde / 0.09 is
                    // 0.5, and oculto is 0.5.
                    float oculto = 1f - Mathf.SmoothStep(0f, 1f, borde / 0.09f);
                    Color c = Color * (0.93f + 0.10f * noise);
                    // The brown weight is blotch × 0.35 plus edge × 0.55, so a clean edge pixel is
                    // 55% brown.
                    c = Color.Lerp(c, new Color(0.62f, 0.46f, 0.28f), gangas * 0.35f + oculto * 0.55f);
                    c.a = 1f;
                    // Pixels are stored row by row (y × width + x), the order SetPixels expects.
                    // Apply then uploads them.
                    colors[y * ancho + x] = c;
                }
                _pagina.SetPixels(colors);
                _pagina.Apply();
                return _pagina;
            }
        }

        public static Texture2D Cuero
        {
            get
            {
                if (_cuero != null) return _cuero;
                _cuero = new Texture2D(256, 256, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                Color[] colors = new Color[256 * 256];
                for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.09f, y * 0.09f) * 0.5f + Mathf.PerlinNoise(x * 0.35f + 5f, y * 0.35f) * 0.5f;
                    // With noise between 0 and 1, red stays within 0.22–0.29, green within
                    // 0.12–0.16 and blue within 0.06–0.08.
                    colors[y * 256 + x] = new Color(0.22f + 0.07f * n, 0.12f + 0.04f * n, 0.06f + 0.02f * n, 1f);
                }
                _cuero.SetPixels(colors);
                _cuero.Apply();
                return _cuero;
            }
        }
    }
}
