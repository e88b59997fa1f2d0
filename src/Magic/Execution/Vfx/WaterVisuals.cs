using UnityEngine;

namespace PRIRONOR.Magic.Execution.Vfx
{
    /// <summary>
    /// Visual language for the three water forms: a flood wave (Deluge),
    /// a snow storm of drifting clouds (Blizzard) and a washing splash
    /// (Wash). As every visual module, it forwards to the wire when the
    /// caller is not a playing client.
    /// </summary>
    internal static class WaterVisuals
    {
        private static readonly Color Water = new Color(0.45f, 0.70f, 1.0f);
        private static readonly Color ClearWater = new Color(0.8f, 0.92f, 1.0f);

        /// <summary>The whole zone roars open and a flood wave sweeps the ground.</summary>
        public static void Deluge(Vector3 position)
        {
            // Off a playing client the effect is only sent over the network; it is drawn only
            // where it is received.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Deluge, position);
                return;
            }
            // Headless instances and players with custom effects switched off draw nothing, even
            // on a playing client.
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            // The flash, a rim of fast outward droplets, rain and a splash together make up the
            // flood.
            FireVfx.Flash(position + Vector3.up, 14f, 2.5f, 0.6f, Water);
            // Expanding wave over the ground.
            MagicParticles.Spawn(position, new MagicParticles.Config
            {
                ColorA = new Color(Water.r, Water.g, Water.b, 0.9f),
                ColorB = new Color(ClearWater.r, ClearWater.g, ClearWater.b, 0.8f),
                LifeMin = 0.8f, LifeMax = 1.3f, SpeedMin = 12f, SpeedMax = 20f,
                SizeMin = 0.1f, SizeMax = 0.25f, Gravity = 0.4f,
                Radius = 0.6f, Hemisphere = true,
                Rate = 250f, Duration = 1f, FadeIn = 0.05f, Grow = 0.6f, Max = 3000
            });
            // Rain falls from 10 above over a radius of 10 for 4 seconds at 700 per second.
            Downpour(position, 10f, 4f, 700f);
            Splash(position, 3f, 70);
        }

        /// <summary>Snow clouds roll over the zone and blanket the ground.</summary>
        public static void Blizzard(Vector3 position)
        {
            // Same forwarding rule as Deluge: non-playing callers only send the effect.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Blizzard, position);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            FireVfx.Flash(position + Vector3.up, 12f, 2f, 0.6f, ClearWater);
            // A ground-hugging swirl that thickens and fades out.
            MagicParticles.Spawn(position, new MagicParticles.Config
            {
                ColorA = new Color(1f, 1f, 1f, 0.9f),
                ColorB = new Color(0.75f, 0.88f, 1f, 0.7f),
                LifeMin = 1.2f, LifeMax = 2f, SpeedMin = 3f, SpeedMax = 8f,
                SizeMin = 0.06f, SizeMax = 0.16f, Gravity = -0.1f,
                Radius = 3f, Hemisphere = true, Rate = 300f, Duration = 2.5f,
                FadeIn = 0.1f, Max = 3000
            });
            // Whiteout clouds billowing heavily, slowly expanding.
            MagicParticles.Spawn(position, new MagicParticles.Config
            {
                ColorA = new Color(0.9f, 0.95f, 1f, 0.4f),
                ColorB = new Color(0.8f, 0.88f, 1f, 0.25f),
                LifeMin = 1.5f, LifeMax = 2.5f, SpeedMin = 1f, SpeedMax = 3f,
                SizeMin = 1.2f, SizeMax = 2.4f, Radius = 2f,
                Hemisphere = true, Burst = 25, Additive = false,
                FadeIn = 0.15f, Grow = 2.5f
            });
            // Steady snowfall over the zone while the storm lasts.
            MagicParticles.Spawn(position + Vector3.up * 8f, new MagicParticles.Config
            {
                ColorA = Color.white,
                ColorB = new Color(0.8f, 0.9f, 1f, 0.8f),
                LifeMin = 2.5f, LifeMax = 3.5f, SpeedMin = 0f, SpeedMax = 0.5f,
                SizeMin = 0.06f, SizeMax = 0.14f, Gravity = 0.25f,
                Radius = 10f, Rate = 400f, Duration = 4f, FadeIn = 0.1f, Max = 3000
            });
        }

        /// <summary>Water pouring down over the body and splashing at the feet (Wash / Catharsis).</summary>
        public static void Wash(Vector3 feet)
        {
            // Same forwarding rule as Deluge.
            if (!ElementalVfxRpc.IsPlaying)
            {
                ElementalVfxRpc.Send(ElementalVisual.Wash, feet);
                return;
            }
            if (ElementalVfxRpc.Headless || !MagicVfxSettings.CustomEffects) return;
            // Spawns 2.6 above the feet with heavy gravity, so the water drops over the body onto
            // the ground.
            MagicParticles.Spawn(feet + Vector3.up * 2.6f, new MagicParticles.Config
            {
                ColorA = new Color(Water.r, Water.g, Water.b, 0.9f),
                ColorB = new Color(ClearWater.r, ClearWater.g, ClearWater.b, 0.8f),
                LifeMin = 0.45f, LifeMax = 0.7f, SpeedMin = 0.5f, SpeedMax = 1.5f,
                SizeMin = 0.08f, SizeMax = 0.2f, Gravity = 2f,
                Radius = 0.45f, Rate = 300f, Duration = 0.5f, FadeIn = 0.05f, Max = 1000
            });
            Splash(feet, 0.6f, 50);
        }

        /// <summary>Rain falling heavily over the zone for its duration.</summary>
        private static void Downpour(Vector3 position, float radius, float seconds, float rate)
        {
            MagicParticles.Spawn(position + Vector3.up * 10f, new MagicParticles.Config
            {
                ColorA = new Color(Water.r, Water.g, Water.b, 0.75f),
                ColorB = new Color(ClearWater.r, ClearWater.g, ClearWater.b, 0.6f),
                LifeMin = 0.8f, LifeMax = 1.1f, SpeedMin = 0f, SpeedMax = 1f,
                SizeMin = 0.06f, SizeMax = 0.14f, Gravity = 2.2f,
                Radius = radius, Rate = rate, Duration = seconds,
                FadeIn = 0.05f, Max = 4000
            });
        }

        /// <summary>
        /// This splash keeps the default parent argument of Spawn, unlike the WaterBallVisual
        /// variant.
        /// </summary>
        internal static void Splash(Vector3 position, float radius, int count)
        {
            MagicParticles.Spawn(position + Vector3.up * 0.1f, new MagicParticles.Config
            {
                ColorA = new Color(ClearWater.r, ClearWater.g, ClearWater.b, 0.9f),
                ColorB = new Color(Water.r, Water.g, Water.b, 0.7f),
                LifeMin = 0.4f, LifeMax = 0.8f, SpeedMin = 2f, SpeedMax = 4.5f,
                SizeMin = 0.06f, SizeMax = 0.16f, Gravity = 1.5f,
                Radius = radius, Hemisphere = true, Burst = count,
                FadeIn = 0.02f, Max = 1000
            });
        }
    }
}
