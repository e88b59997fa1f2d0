using System;

namespace PRIRONOR.Shared.Progression
{
    /// <summary>
    /// The pure power arithmetic: a gear baseline from skills and items, a power read
    /// from the bought ladder rank, and the rules that combine them. Every value is
    /// clamped to 0..100.
    /// </summary>
    internal static class PowerMath
    {
        internal static float Clamp(float power)
        {
            // NaN and infinity read as zero so a bad input cannot poison the sums.
            if (float.IsNaN(power) || float.IsInfinity(power)) return 0f;
            return Math.Max(0f, Math.Min(100f, power));
        }

        /// <summary>
        /// The lower of the two clamped values.
        /// </summary>
        internal static float NearbyPower(float accumulated, float power)
        {
            return Math.Min(Clamp(accumulated), Clamp(power));
        }

        /// <summary>
        /// The gear baseline: a weighted sum of combat skill, weapon damage (150 reads as
        /// full), armor and maximum health (25 to 300 spans the range).
        /// </summary>
        internal static float Baseline(float combatSkill, float weaponDamage, float armor, float maximumHealth)
        {
            // The weights add up to 1, so the baseline stays within 0..100. Example: skill 50,
            // damage 75, armor 40 and health 162.5 give 20 + 12.5 + 8 + 7.5 = 48.
            return 0.4f * Clamp(combatSkill)
                 + 0.25f * Clamp(weaponDamage * 100f / 150f)
                 + 0.2f * Clamp(armor)
                 + 0.15f * Clamp((maximumHealth - 25f) * 100f / 275f);
        }

        /// <summary>
        /// Indexed by rank 0..6.
        /// </summary>
        private static readonly float[] LadderPower = { 10, 20, 35, 50, 65, 80, 100 };

        /// <summary>
        /// Power for a ladder rank; ranks outside the ladder read as its nearest end.
        /// </summary>
        internal static float FromLadder(int ladderRank)
        {
            // Example: rank −3 reads 10 and rank 9 reads 100.
            return LadderPower[Math.Max(0, Math.Min(LadderPower.Length - 1, ladderRank))];
        }

        /// <summary>
        /// An unlock is a floor, not a replacement: the higher of the two clamped values.
        /// </summary>
        internal static float Combine(float baseline, float unlocked)
        {
            return Math.Max(Clamp(baseline), Clamp(unlocked));
        }
    }
}
