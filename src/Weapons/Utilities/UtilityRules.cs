/*
 * Holds the fixed rank requirements, stamina costs, cooldowns, berserk multipliers and rank-scaled
 * formulas for the utility abilities.
 */
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Utilities
{
    internal static class UtilityRules
    {
        internal const int GuardBreakRank = 2;
        internal const int SmokeRank = 2;
        internal const int BerserkRank = 3;
        internal const int LastBreathRank = 4;
        internal const float GuardBreakStamina = 15f;
        internal const float SmokeStamina = 25f;
        internal const float BerserkStamina = 20f;
        internal const float LastBreathStamina = 0f;
        internal const double GuardBreakCooldown = 14d;
        internal const double SmokeCooldown = 35d;
        internal const double BerserkCooldown = 45d;
        internal const double LastBreathCooldown = 120d;
        internal const float BerserkOutgoing = 1.30f;
        internal const float BerserkIncoming = 0.80f;
        internal const float BerserkAttackSpeed = 1.35f;
        internal const float SmokeDuration = 20f;
        /// <summary>
        /// The rank is offset by 2 and clamped to 0..4, then rounded with Math.Round's
        /// round-half-to-even. Rank 2 gives 3, rank 3 gives 4, rank 4 gives 3+Round(2.5)=5, rank 5
        /// gives 7, and rank 6 or higher gives 8.
        /// </summary>
        internal static int SmokeCharges(int rank) { return 3 + (int)System.Math.Round((double)(1.25f * System.Math.Max(0, System.Math.Min(4, rank - 2)))); }
        /// <summary>
        /// Rank is clamped to 0..6; rank 6 heals 0.15 + 0.2 = 0.35.
        /// </summary>
        internal static float LastBreathHeal(int rank) { return 0.15f + System.Math.Max(0, System.Math.Min(6, rank)) / 30f; }
        /// <summary>
        /// The 3f divisor keeps the division fractional: rank 4 gives about 4.33.
        /// </summary>
        internal static float LastBreathInvulnerable(int rank) { return 3f + System.Math.Max(0, System.Math.Min(6, rank)) / 3f; }
    }
}
