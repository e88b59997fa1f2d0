/*
 * Spawns the ground-wave, mud, gravity and lightning effects for world spells. Each one is a fixed
 * mix of FireVfx waves or flashes, earth particles and named game effects, and none of them
 * changes any state.
 */
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal static class WorldParityVisuals
    {
        internal static void QuakeWave(Vector3 center, float radius, int wave)
        {
            FireVfx.Wave(new Vector3(center.x, MagicFx.GroundY(center) + 0.1f, center.z), radius, 0.5f, new Color(0.55f, 0.45f, 0.32f), new Color(0.32f, 0.25f, 0.18f));
            for (int i = 0; i < 6; i++)
            {
                // Six bursts sit 60 degrees apart on the ring, and the whole set is turned by
                // radius in radians, so rings of different radius do not line up; radius 3 turns
                // them by about 172 degrees.
                float a = i * 60f * Mathf.Deg2Rad + radius;
                Vector3 p = center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius;
                MagicParticles.Earth(new Vector3(p.x, MagicFx.GroundY(p), p.z), 0.8f, 0.5f);
            }
            MagicFx.Visual("sfx_rock_destroyed", center);
        }
        internal static void Mud(Vector3 center, float radius, float duration, bool toxic)
        {
            // Toxic mud adds a poison burst and swaps the brown wave colours for green ones.
            if (toxic)
            {
                MagicFx.Visual("fx_Bonemass_aoe_start", center, 1.2f);
            }
            MagicParticles.Earth(center, radius * 0.5f, 1f);
            FireVfx.Wave(center, radius, 0.6f, toxic ? new Color(0.2f, 0.6f, 0.15f) : new Color(0.45f, 0.35f, 0.22f), toxic ? new Color(0.1f, 0.35f, 0.08f) : new Color(0.25f, 0.18f, 0.1f));
        }
        internal static void Gravity(Vector3 center, float radius, float duration)
        {
            FireVfx.Wave(center, radius, 0.6f, new Color(0.65f, 0.3f, 1f), new Color(0.25f, 0.05f, 0.5f));
            // The flash covers twice the wave's radius, and its fourth argument is the duration
            // capped at 0.5.
            FireVfx.Flash(center, radius * 2f, 2f, Mathf.Min(duration, 0.5f), new Color(0.65f, 0.3f, 1f));
        }
        internal static void Bolt(Vector3 origin, Vector3 target, bool sound)
        {
            MagicFx.Visual("vfx_eikthyr_lightning", target);
            if (sound)
            {
                MagicFx.Visual("sfx_lightning", target);
            }
        }
    }
}
