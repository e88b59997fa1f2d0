/*
 * Turns elapsed time into an age, a radius and an opacity for each of three staggered visible
 * rings, using the same 2.2-second travel as the gameplay wave.
 */
using System;
using PRIRONOR.Touki.Progression;

namespace PRIRONOR.Touki.Aura;

/// <summary>Timing and fading of the warcry's visible waves. The wave front
/// itself comes from UniversalArtRules, so the drawn wave and the stun share
/// one advance.</summary>
internal static class WarcryPresentationRules
{
    internal const int Waves = 3;
    internal const bool PressureCircles = false;
    internal const float Spacing = 0.09f;
    internal const float Fade = 0.85f;
    internal const float CameraShake = 0.18f;
    internal const float CasterCameraShake = 0.32f;
    internal const float CasterCameraRange = 12f;
    /// <summary>
    /// 2.2 + 0.09 × 2 + 0.85 = 3.23 seconds: the last ring starts 0.18 s late, travels for 2.2 s
    /// and then fades for 0.85 s.
    /// </summary>
    internal const float Lifetime =
        2.2f + Spacing * (Waves - 1) + Fade;

    internal static float Age(float elapsed, int wave) => elapsed - wave * Spacing;

    internal static float Radius(float radius, float age)
        => UniversalArtRules.WaveFront(radius, age);

    /// <summary>
    /// Ramps in over 0.045 s, dims by up to 55% over the travel, fades linearly after 2.2 s and
    /// divides by 1 + 0.7 per later wave; at age 1.1, wave 0 gives 1 × 0.725 × 1 = 0.725 and wave 1
    /// gives 0.725 / 1.7 ≈ 0.43.
    /// </summary>
    internal static float Opacity(float age, int wave)
    {
        if (age <= 0f || age >= 2.2f + Fade) return 0f;
        float travel = Math.Min(1f, age / 2.2f);
        return Math.Min(1f, age / 0.045f)
               * (1f - 0.55f * travel)
               * (1f - Math.Max(0f, (age - 2.2f) / Fade))
               / (1f + wave * 0.7f);
    }

    /// <summary>
    /// Rejects radii that are not finite and any outside the range from WarcryRadius at level 5 to
    /// WarcryReach at level 10.
    /// </summary>
    internal static bool ValidRadius(float radius)
        => !float.IsNaN(radius) && !float.IsInfinity(radius)
           && radius >= UniversalArtRules.WarcryRadius(5f)
           && radius <= UniversalArtRules.WarcryReach(10f);
}
