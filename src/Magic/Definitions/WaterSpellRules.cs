/*
 * Fixed ranges, timings and area payloads for water spells, plus a rank-based cloud bolt count.
 * Payload damages are derived from MagicPowerRules base values at set ranks.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    public static class WaterSpellRules
    {
        public const float BreathRange = 9f;
        public const float BreathConeCos = .45f;
        public const float NovaRadius = 7f;
        public const float SteamRadius = 12f;
        public const float SteamSeconds = 20f;
        public const float SteamInterval = .5f;
        public const float SteamForgetRange = 37f;
        public const float CloudWeatherSeconds = 60f;
        public const float CloudWindow = 45f;
        public const float CloudRadius = 22f;
        public const float CloudHeavyChance = .35f;
        public const float CloudParalysis = 2f;
        /// <summary>
        /// Boss stagger is defined as the paralysis duration, so changing one changes both.
        /// </summary>
        public const float CloudBossStagger = CloudParalysis;
        public const float AbsoluteZeroPulseDamage = .35f;
        public const float AbsoluteZeroSlow = .45f;

        /// <summary>Cloud bolts by water rank, scaled and rounded.</summary>
        public static int CloudBolts(int rank, float scale) {
            // The bolt count steps with rank: 5 below rank 4, then 8, 10 and 12.
            int secondaryRank = rank >= 6 ? 12 : (rank >= 5 ? 10 : (rank >= 4 ? 8 : 5));
            // Uses banker's rounding: rank 4 at scale .5625 gives 4.5, which rounds to 4 rather
            // than 5.
            return (int)Math.Round(secondaryRank * scale, MidpointRounding.ToEven);
        }
        public static readonly SpellAreaPayload Breath = new SpellAreaPayload(0f, 0f, MagicPowerRules.Base(1), 0f, 60f, 1f, 0f, 0f);
        public static readonly SpellAreaPayload Nova = new SpellAreaPayload(0f, 0f, MagicPowerRules.Base(4), 0f, 0f, 1f, 0f, 0f);
        /// <summary>
        /// The heavy cloud uses 1.6 times the rank-3 base, and the light cloud below uses .6 times.
        /// </summary>
        public static readonly SpellAreaPayload CloudHeavy = new SpellAreaPayload(0f, 0f, 0f, MagicPowerRules.Base(3) * 1.6f, 20f, CloudParalysis, 0f, 0f);
        public static readonly SpellAreaPayload CloudLight = new SpellAreaPayload(0f, 0f, 0f, MagicPowerRules.Base(3) * .6f, 0f, 0f, 0f, 0f);
    }
}
