using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Packs a clamped RGB color into the 24-bit ZDO value.</summary>
    public static class RuneColorPacking
    {
        /// <summary>Packs normalized channels using rounding to bytes.</summary>
        public static int Pack(float r, float g, float b) {
            // Each channel is clamped to 0..255 first, so no channel spills into its neighbour.
            // For example, (1, 0.5, 0) packs to 0xFF8000, because 127.5 rounds to even 128.
            return (Byte(r) << 16) | (Byte(g) << 8) | Byte(b);
        }

        /// <summary>Unpacks a valid RGB payload into normalized channels.</summary>
        public static void Unpack(int packed, out float r, out float g, out float b) {
            r = ((packed >> 16) & 0xff) / 255f;
            g = ((packed >> 8) & 0xff) / 255f;
            b = (packed & 0xff) / 255f;
        }

        /// <summary>Accepts only the RGB bits and rejects unrelated high ZDO data.</summary>
        public static bool IsValid(int packed) { return (packed & unchecked((int)0xff000000)) == 0; }

        private static int Byte(float v) {
            // NaN becomes 0, and values outside 0..1 saturate at 0 or 255.
            if (float.IsNaN(v)) return 0;
            int b = (int)Math.Round(v * 255f);
            return b < 0 ? 0 : (b > 255 ? 255 : b);
        }
    }
}
