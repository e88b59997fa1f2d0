/*
 * Turns mastery rank beyond an art's required rank into a capped excess level. Art damage scales
 * with that level through WeaponArtPowerRules, and reach grows by a fixed step for each level.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Clubs
{
    /// <summary>Gravity art growth. Past the required rank, up to five further
    /// levels raise damage and widen the reach slightly.</summary>
    internal static class ClubArtScaleRules
    {
        internal const int MaximumExcessRank = 5;
        internal const float ReachStep = 0.06f;

        /// <summary>
        /// Clamps LegacyRank minus required to the range 0..5. A rank below the requirement adds
        /// nothing, and the bonus stops growing at five.
        /// </summary>
        internal static int ExcessRank(int rank, int required)
        {
            return System.Math.Max(0, System.Math.Min(
                MaximumExcessRank,
                MasteryLadderRules.LegacyRank(rank, required) - required));
        }

        internal static float Damage(float baseMultiplier, int rank, int required, float skillFactor)
        {
            return WeaponArtPowerRules.Scale(baseMultiplier, ExcessRank(rank, required), skillFactor);
        }

        internal static float Reach(float baseReach, int rank, int required)
        {
            // Example: an excess level of 5 gives 1 + 0.06 × 5 = 1.3 times the base reach.
            return baseReach * (1f + ReachStep * ExcessRank(rank, required));
        }
    }
}
