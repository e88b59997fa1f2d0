/*
 * Timing rules for an echo pose: the pose freezes at the strike time, alpha ramps in over 0.06 s,
 * and it fades out 0.4 s after the strike.
 */
using UnityEngine;
namespace PRIRONOR.Weapons.Presentation;
internal static class EchoHold
{
    internal const float FadeIn = .06f;
    internal const float Fade = .4f;
    internal static float Pose(float age, float strike) => Mathf.Clamp(age, 0f, strike);
    internal static float Life(float strike) => strike + Fade;
    internal static float Alpha(float age, float strike, float peak)
        => age < 0f ? 0f : peak * Mathf.Clamp01(age / FadeIn) * Mathf.Clamp01(1f - (age - strike) / Fade);
}
