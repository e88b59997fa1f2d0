/*
 * Holds the seeded math shared by the raven trail parts: a hash-based noise, the wavy path offsets
 * and the fade timing for each fragment.
 */
using System;

namespace PRIRONOR.Weapons.Presentation
{
    internal static class RavenStepTrailRules
    {
        internal const int Points = 41;
        internal const float Lifetime = 1.8f;
        internal static float Noise(int seed, int index)
        {
            unchecked
            {
                // Precedence makes this seed ^ (index * k + c); unchecked lets the multiplications
                // wrap, and the low 16 bits are finally mapped to [-1, 1].
                int value = seed ^ index * 747796405 + (int)2891336453;
                value = (value ^ (int)((uint)value >> 16)) * -2048144777;
                value = (value ^ (int)((uint)value >> 13)) * -1028477379;
                value ^= (int)((uint)value >> 16);
                return (value & 0xffff) / 32767.5f - 1f;
            }
        }

        internal static void Offset(float t, float distance, int seed,
            out float forward, out float side, out float up)
        {
            if (t <= 0f || t >= 1f)
            {
                forward = side = up = 0f;
                return;
            }
            float envelope = (float)Math.Sin(t * Math.PI);
            // Amplitude peaks mid-path and saturates at 3.5 from a distance of about 18.4; a
            // 10-unit move gives 1.9 at t = 0.5.
            float amplitude = Math.Min(3.5f, distance * 0.19f) * envelope;
            float phase = t * 9f;
            int first = (int)phase;
            float blend = phase - first;
            // Nine intervals, each smoothstep-blending its noise keys with the next interval's
            // keys, three indices on.
            blend = blend * blend * (3f - 2f * blend);
            forward = Mix(seed, first * 3, blend) * amplitude * 1.25f;
            side = Mix(seed, first * 3 + 1, blend) * amplitude;
            // Up is 0.6n + 0.4, between -0.2 and 1.0, so the path mostly bulges upward.
            up = (Mix(seed, first * 3 + 2, blend) * 0.6f + 0.4f) * amplitude;
        }

        private static float Mix(int seed, int index, float blend) =>
            Noise(seed, index) * (1f - blend) + Noise(seed, index + 3) * blend;

        internal static float FragmentAlpha(float age, int seed, int segment)
        {
            // Death lands between 0.864 and 1.764 seconds; alpha stays 1 until 0.38 s before it,
            // then falls linearly, so death 1.2 at age 1.01 gives 0.5.
            float death = Lifetime * (0.48f + 0.5f * ((Noise(seed, segment + 200) + 1f) * 0.5f));
            return Math.Max(0f, Math.Min(1f, (death - age) / 0.38f));
        }
    }
}
