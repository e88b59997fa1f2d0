using System;
namespace PRIRONOR.Magic.Definitions
{
    public static class IconColorRules
    {
        public const float MinimumBrightness = 0.85f;

        // Saturation-weighted average of the visible pixels. Black outlines and soft shadows are
        // far more abundant in many details than the element; weighting makes the spell own its
        // colored identity without requiring one row per drawing.
        public static bool TryDominant(byte[] rgba, out float r, out float g, out float b)
        {
            r = g = b = 0;
            if (rgba == null || rgba.Length < 4) return false;
            double sr = 0, sg = 0, sb = 0, total = 0;
            // A trailing partial pixel is ignored.
            for (int i = 0; i + 3 < rgba.Length; i += 4)
            {
                float a = rgba[i + 3] / 255f;
                // Mostly transparent pixels and near-black ones are skipped.
                if (a < .3f) continue;
                float red = rgba[i] / 255f, green = rgba[i + 1] / 255f, blue = rgba[i + 2] / 255f;
                float max = Math.Max(red, Math.Max(green, blue)), min = Math.Min(red, Math.Min(green, blue));
                if (max < .08f) continue;
                // max is at least 0.08 here, so the division is safe; grey pixels get zero
                // saturation and zero weight.
                float saturation = (max - min) / max;
                // Luminance acts as pixel mass; saturation squared makes colored strokes outvote
                // black outlines even when those black pixels cover far more of the silhouette.
                double weight = a * saturation * saturation * max;
                sr += red * weight; sg += green * weight; sb += blue * weight; total += weight;
            }
            // An icon with no colored visible pixels returns false rather than some arbitrary
            // tint.
            if (total < 0.001) return false;
            r = (float)(sr / total); g = (float)(sg / total); b = (float)(sb / total);
            float maxRgb = Math.Max(r, Math.Max(g, b));
            if (maxRgb <= 0) return false;
            // Darker averages are scaled up until the brightest channel reaches 0.85, keeping the
            // hue: (0.5, 0.25, 0) becomes (0.85, 0.425, 0).
            if (maxRgb < MinimumBrightness)
            {
                float scale = MinimumBrightness / maxRgb;
                r *= scale; g *= scale; b *= scale;
            }
            return true;
        }
    }
}
