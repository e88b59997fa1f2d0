/*
 * Plays the local fireball explosion, choosing its parts from the stage and the custom-effects
 * setting. It sizes every layer from the blast radius and starts the wave, footprint, scorch mark
 * and heat volume before the particles, smoke, light and shake.
 */
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx;

/// <summary>
/// Fireball's ordinary local explosion pass. The heat volume and FireWave add
/// the expanding body and the footprint; this layer adds sparks,
/// smoke, transient light, camera shake and the pooled explosion audio.
/// </summary>
internal static class FireballImpactVisual
{
    internal static void Show(Vector3 center, float radius, Color color, int stage = 0)
    {
        if (ElementalVfxRpc.Headless) return;
        // With custom effects on, the sound plays here only from stage 2 upward. With them off,
        // the sound is all that plays.
        if (stage > 1 || !MagicVfxSettings.CustomEffects) FireballImpactAudio.Play(center);
        if (!MagicVfxSettings.CustomEffects) return;
        // A zero or negative radius gets only the stock explosion at scale 1, and only for stages
        // 0 and 1.
        if (radius <= 0f)
        {
            if (stage <= 1) MagicFx.Visual("fx_fireball_staff_explosion", center, 1f);
            return;
        }
        Color clear = color; clear.a = 0f;
        FireVfx.Wave(center, radius, .65f, color, clear);
        FireWave.ShowFootprint(center, radius, color);
        FireballScorchedGround.Show(center, radius, stage);
        FireballHeatVolume.Show(center, radius, color);
        // For example, radius 4 gives a scale of 1.4 and a burst of 51. Radius 10 gives a scale of
        // 3, which the stock explosion clamps to 2, and a burst of 75.
        float scale = Mathf.Min(radius * .35f, 3f);
        if (stage <= 1) MagicFx.Visual("fx_fireball_staff_explosion", center, Mathf.Clamp(scale, .6f, 2f));
        MagicParticles.Spawn(center, new MagicParticles.Config
        {
            ColorA = Color.Lerp(color, Color.white, .3f), ColorB = color,
            Radius = scale, Burst = Mathf.Clamp(Mathf.RoundToInt(35f + radius * 4f), 35, 135),
            LifeMin = .4f, LifeMax = .8f, SpeedMin = radius * .5f, SpeedMax = radius * 1.5f,
            SizeMin = .12f, SizeMax = .45f, Gravity = -.1f, FadeIn = .02f, Grow = .7f, Max = 135,
        });
        FireVfx.Smoke(center, Mathf.Clamp(scale * .25f, .25f, .8f), 10, .1f);
        FireVfx.Flash(center, Mathf.Min(radius * 2f, 35f), 3f, .35f, color);
        // Shake range never drops below 20 and strength tops out at 1. For example, radius 4 gives
        // range 20 and strength 0.4.
        MagicFx.Shake(center, Mathf.Max(20f, radius * 1.5f), Mathf.Min(1f, radius * .1f));
    }
}
