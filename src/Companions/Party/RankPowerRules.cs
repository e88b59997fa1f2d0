using System;

namespace PRIRONOR.Companions.Party
{
    /// <summary>Rank-scaled combat behaviors: baseline regeneration and tank/striker berserk thresholds.</summary>
    internal static class RankPowerRules
    {
        internal const float FuryHealthBelow = 0.4f;
        internal const float FurySeconds = 12f;
        internal const float FuryCooldown = 60f;
        internal const int TauntRank = 5;
        internal const float TauntRadius = 12f;
        internal const float TauntCooldown = 15f;

        /// <summary>Rank-scaled extra health regeneration as a fraction of maximum health per second.</summary>
        static readonly float[] Regen = { 0f, 0.001f, 0.002f, 0.0035f, 0.005f, 0.008f, 0.012f };
        static readonly float[] Guard = { 0f, 0f, 0f, 0.05f, 0.1f, 0.15f, 0.25f };
        static readonly float[] Fury = { 0f, 0f, 0f, 0f, 0.25f, 0.35f, 0.5f };

        /// <summary>
        /// Ranks outside 0..6 are clamped to the table ends.
        /// </summary>
        static int R(int rank) { return Math.Max(0, Math.Min(6, rank)); }

        internal static float RegenPerSecond(int rank, bool inCombat)
        {
            return Regen[R(rank)] * (inCombat ? 1f : 2f); // Doubled out of combat.
        }

        internal static float GuardReduction(int rank) { return Guard[R(rank)]; }

        /// <summary>Role 0 = striker, 1 = tank. Only they berserk.</summary>
        internal static float FuryBonus(int rank, int role)
        {
            // Roles other than 0 and 1 never get a fury bonus.
            return role != 0 && role != 1 ? 0f : Fury[R(rank)];
        }

        internal static bool ShouldEnterFury(int rank, int role, float healthFraction, float now, float readyAt)
        {
            // Ranks below 4 have a zero bonus, so they never enter fury.
            return FuryBonus(rank, role) > 0f && healthFraction < FuryHealthBelow && now >= readyAt;
        }

        /// <summary>Only a tank shoulders aggro around the party, and only from the taunt rank up.</summary>
        internal static bool CanTaunt(int rank, int role) { return role == 1 && rank >= TauntRank; }
    }
}
