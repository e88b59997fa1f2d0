/*
 * Works out how many mastery ranks lie above an art's required rank, and scales reach and damage
 * by that count. The gale and mill rules are built on these helpers.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.WeaponArts;

namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirArtRules
    {
        internal const int MaximumExcess = 5;
        internal const float ReachStep = 0.06f;

        internal static int ExcessRank(int rank, int required)
        {
            int legacy = MasteryLadderRules.LegacyRank(rank, required);
            // The result is clamped to 0..5. For example, if LegacyRank returns 9 with required
            // rank 2, this gives min(5, 7) = 5, and Reach then becomes base × 1.3.
            return System.Math.Max(0, System.Math.Min(MaximumExcess, legacy - required));
        }

        internal static float Reach(float baseRange, int rank, int required)
        {
            return baseRange * (1.0f + ReachStep * ExcessRank(rank, required));
        }

        internal static float Damage(float baseMultiplier, int rank, int required, float skillFactor)
        {
            return WeaponArtPowerRules.Scale(baseMultiplier, ExcessRank(rank, required), skillFactor);
        }
    }
}
