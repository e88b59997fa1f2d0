/*
 * Pure numeric formulas for support spells: flash size, expansion and slow, summon slot limits,
 * heal and barrier amounts, regeneration, seal, disruption and purge values. Ranks are clamped or
 * thresholded before use, so out-of-range ranks land on the nearest tier. The seal formulas read
 * the charge ceiling from MagicChargeRules.
 */
using System;

namespace PRIRONOR.Magic.Definitions
{
    /// <summary>Pure support spell parity rules.</summary>
    public static class SupportParityRules
    {
        public const float FlashMinimumRadius = 16f;
        public const float FlashMaximumRadius = 28f;
        public const float FlashMinimumSlowSeconds = 6f;
        public const float FlashMaximumSlowSeconds = 9f;
        public const float FlashExpandSeconds = 1.5f;

        public static float FlashRadius(int schoolRank) {
            var r = Math.Max(1, Math.Min(6, schoolRank));
            // Grows linearly from 16 at rank 1 to 28 at rank 6; rank 3 gives 16 + 12*2/5 = 20.8.
            return FlashMinimumRadius + 12f * (r - 1) / 5f;
        }

        public static float FlashFront(float radius, float elapsed) {
            // The front grows linearly over 1.5 s and then holds at the full radius; negative
            // elapsed time yields 0.
            return radius * Math.Max(0f, Math.Min(1f, elapsed / FlashExpandSeconds));
        }

        public static float FlashSlowSeconds(int schoolRank) {
            var r = Math.Max(1, Math.Min(6, schoolRank));
            return 6f + 3f * (r - 1) / 5f;
        }

        public static int SummonLimit(int rank) { return rank >= 6 ? 5 : (rank >= 4 ? 4 : 3); }

        /// <summary>Large summons occupy two slots each.</summary>
        public static bool CanSummon(int used, int count, bool large, int rank) {
            if (used < 0 || count <= 0) return false;
            // Large summons take two slots each. At rank 4 (limit 4) with 2 slots used, one large
            // summon fits (2+2=4) but two do not.
            return used + count * (large ? 2 : 1) <= SummonLimit(rank);
        }

        /// <summary>
        /// Indexed directly by the rank clamped to 0–6; rank 0 adds no maximum-health share.
        /// </summary>
        private static readonly float[] HealShareByRank = {0f, .03f, .06f, .10f, .15f, .21f, .28f};

        /// <summary>Maximum-health share by rank.</summary>
        public static float HealShare(int rank) {
            return HealShareByRank[Math.Max(0, Math.Min(6, rank))];
        }

        /// <summary>Combines native flat heal, magical power, and maximum-health bonus.</summary>
        public static float ScaledHeal(float flat, float power, float weight, int rank, float targetMaxHealth) {
            // Example: flat 20, power 1.5, weight .6, rank 3 and 500 max health gives 30 +
            // 500*.10*.6 = 60.
            return flat * power + Math.Max(0f, targetMaxHealth) * HealShare(rank) * weight;
        }

        /// <summary>Combines the native barrier floor with safe power and maximum-health bonus.</summary>
        public static float ScaledBarrier(float baseLife, float power, float weight, int rank, float targetMaxHealth) {
            // A NaN, infinite or non-positive power falls back to baseLife, and Math.Max keeps a
            // power below 1 from shrinking the barrier under the base.
            var scaled = float.IsNaN(power) || float.IsInfinity(power) || power <= 0f
                ? baseLife : baseLife * power;
            return Math.Max(baseLife, scaled) + Math.Max(0f, targetMaxHealth) * HealShare(rank) * weight;
        }

        /// <summary>Lua regeneration quantity multiplier; power is applied by the caller.</summary>
        public static float RegenerationRankFactor(int rank) {
            return 1f + .4f * Math.Max(0, Math.Min(6, rank));
        }

        public static float VigorPercent(int rank) { return rank >= 6 ? 55f : (rank >= 5 ? 45f : 35f); }
        /// <summary>
        /// Rank 2 or below gives .5, rising .1 per rank to .9 at rank 6.
        /// </summary>
        public static float RestFactor(int rank) { return .5f + .1f * Math.Max(0, Math.Min(4, rank - 2)); }

        /// <summary>Maps charge within the rank's charge range onto seal seconds.</summary>
        public static float SealSeconds(float charge, int rank) {
            float c = MagicChargeRules.MaxCharge(rank);
            // Charge 1 maps to 0 and the rank's maximum charge maps to 1; values outside that
            // range clamp.
            float p = Math.Max(0f, Math.Min(1f, (charge - 1f) / (c - 1f)));
            // Ranks above 5 add 20% each, so full charge at rank 6 gives 20*1.2 = 24 s.
            return (8f + 12f * p) * (1f + .2f * Math.Max(0, rank - 5));
        }

        public static float SealTrust(float charge, int rank) {
            return .05f + .1f * Math.Max(0f, Math.Min(1f, (charge - 1f) / (MagicChargeRules.MaxCharge(rank) - 1f)));
        }

        public static float DisruptionRadius(int rank, float power) {
            return (10f + 1.5f * Math.Max(0, Math.Min(4, rank - 2))) * Math.Max(.8f, Math.Min(1.2f, power));
        }

        public static float DisruptionDuration(int rank) { return 3f + .5f * Math.Max(0, Math.Min(4, rank - 2)); }

        /// <summary>Damage counts as magical when elemental is at least half of physical.</summary>
        public static bool IsMagical(float elemental, float physical) {
            // Zero total damage counts as magical; 10 elemental against 20 physical is exactly
            // half and qualifies.
            return elemental + physical <= 0f || elemental >= physical * .5f;
        }

        public static float PurgeMultiplier(bool poisoned, bool burning) {
            return (poisoned || burning) ? 2f : 1f;
        }

        /// <summary>Caps the seal at six seconds and reduces it by clamped resistance.</summary>
        public static float PlayerSealDuration(float seconds, float resistance) {
            // Resistance above .6 is treated as .6, so a 10 s seal never drops below 6*.4 = 2.4 s.
            return Math.Min(6f, seconds) * (1f - Math.Max(0f, Math.Min(.6f, resistance)));
        }
    }
}
