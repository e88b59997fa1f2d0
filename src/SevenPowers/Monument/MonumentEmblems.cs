/*
 * Turns each of the seven rank insignia sprites into a blue engraved texture, built on first
 * request and cached, and draws it in IMGUI over a faint enlarged halo.
 */
using PRIRONOR.SevenPowers.Kernel;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Monument
{
    /// <summary>
    /// Os emblemas gravados e luminosos do monumento: a luminância do
    /// sprite vira um gradiente de sombra a brilho azulado, e o emblema é
    /// desenhado sobre um halo translúcido um pouco maior.
    /// </summary>
    internal static class MonumentEmblems
    {
        private static readonly Texture2D[] Engraved = new Texture2D[7];
        private static readonly bool[] Prepared = new bool[7];
        private static readonly Color Shadow = new Color(0.08f, 0.22f, 0.42f), Glow = new Color(0.55f, 0.86f, 1f);
        private static readonly Color Halo = new Color(0.4f, 0.75f, 1f, 0.28f);

        internal static Texture2D Texture(int rank)
        {
            int i = rank - 1;
            if (i < 0 || i >= Engraved.Length) return null;
            if (!Prepared[i])
            {
                // Marked before the lookup so a missing insignia is tried only once; its slot then
                // stays null and Draw skips it.
                Prepared[i] = true;
                var art = Kernel.SevenPowersIcons.Get("insignia_potencia_" + rank);
                if (art != null) Engraved[i] = Engrave(art);
            }
            return Engraved[i];
        }

        internal static void Draw(Rect rect, int rank)
        {
            var texture = Texture(rank);
            if (texture == null) return;
            // Insets 6% per side and grows the halo to 112%: a 100-wide rect gives an 88-wide body
            // and a halo about 98.6 wide.
            float inset = rect.width * 0.06f;
            var body = new Rect(rect.x + inset, rect.y + inset, rect.width - 2f * inset, rect.height - 2f * inset);
            var previous = GUI.color;
            // The halo tint multiplies the caller's GUI.color, so any fade the caller applies also
            // dims the halo; the colour is restored before the body is drawn on top.
            GUI.color = previous * Halo;
            GUI.DrawTexture(Grow(body, 1.12f), texture, ScaleMode.ScaleToFit);
            GUI.color = previous;
            GUI.DrawTexture(body, texture, ScaleMode.ScaleToFit);
        }

        private static Rect Grow(Rect r, float f)
            => new Rect(r.center.x - r.width * f * 0.5f, r.center.y - r.height * f * 0.5f, r.width * f, r.height * f);

        private static Texture2D Engrave(Sprite original)
        {
            Rect rect = original.textureRect;
            int width = Mathf.RoundToInt(rect.width), height = Mathf.RoundToInt(rect.height);
            // Reads only the sprite's region of its source texture; GetPixels requires that
            // texture to be readable.
            Color[] pixels = original.texture.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), width, height);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color source = pixels[i];
                // Smoothed luminance maps dark areas toward Shadow and light ones toward Glow,
                // while the source alpha keeps the silhouette.
                Color glow = Color.Lerp(Shadow, Glow, Mathf.SmoothStep(0f, 1f, source.grayscale));
                pixels[i] = new Color(glow.r, glow.g, glow.b, source.a);
            }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "MT_MonumentEngraving" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture non-readable, dropping the CPU-side
            // pixel copy.
            texture.Apply(false, true);
            return texture;
        }
    }
}
