using System;
using PRIRONOR.Companions.Runtime;

namespace PRIRONOR.Companions.Party
{
    /// <summary>
    /// Progression owned by the player's party leader for the whole world.
    /// Bosses advance the stage; equipped role mastery adds a small bounded share.
    /// </summary>
    internal static class StrengthRules
    {
        /// <summary>Highest boss stage that is counted.</summary>
        internal const int MaxStage = 7;

        /// <summary>Full-track for one role contributes this much on top of the boss stage (0–25%).</summary>
        internal const float MasteryBonusMax = 0.25f;

        /// <summary>Hard ceiling for the strength factor.</summary>
        internal const float MaxFactor = 8f;

        /// <summary>Keys the game writes when a boss is killed.</summary>
        internal static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        // Each boss stage is a real jump over the last.
        static readonly float[] StagePower = { 1f, 1.4f, 1.9f, 2.6f, 3.4f, 4.4f, 5.5f, 6.8f };

        internal static int Stage(int bossesDefeated)
        {
            // Clamped to 0..7, matching the eight StagePower entries.
            return Math.Max(0, Math.Min(MaxStage, bossesDefeated));
        }

        /// <summary>Scales damage and health only: equal equipment gives equal time-to-kill in either world.</summary>
        internal static float Factor(int worldStage, int baseStage, float mastery)
        {
            var world = Stage(worldStage);
            var baseline = Stage(baseStage);
            // Never below 1: a world behind the baseline does not weaken, e.g. stage 3 over base 1
            // gives 2.6/1.4 ≈ 1.86.
            var stageFactor = Math.Max(1f, StagePower[world] / StagePower[baseline]);
            // Mastery is clamped to 0..100, so 50 gives 1.125.
            var masteryFactor = 1f + MasteryBonusMax * Math.Max(0f, Math.Min(100f, mastery)) / 100f;
            // E.g. 1.86 × 1.125 ≈ 2.09; the product is capped at 8.
            return Math.Min(MaxFactor, stageFactor * masteryFactor);
        }

        internal static float Sanitize(float factor)
        {
            // NaN and infinity reset to 1; other values are held in 1..8.
            return float.IsNaN(factor) || float.IsInfinity(factor) ? 1f : Math.Max(1f, Math.Min(MaxFactor, factor));
        }

        /// <summary>Only a step the player can notice earns a chat line; mastery applies silently day by day.</summary>
        internal static bool NotableChange(float before, float now)
        {
            return Math.Abs(before - now) >= 0.02f;
        }

        // F most often, S rarely.
        internal static readonly string[] Ranks = { "F", "E", "D", "C", "B", "A", "S" };
        /// <summary>
        /// Weights total 100, so each weight is the rank's chance in percent.
        /// </summary>
        static readonly float[] RankWeight = { 28f, 24f, 20f, 14f, 9f, 4f, 1f };
        static readonly float[] RankPower = { 0.50f, 0.70f, 0.90f, 1.20f, 1.60f, 2.20f, 3.50f };
        static readonly float[] RankPrice = { 0.5f, 0.7f, 1f, 1.5f, 2.5f, 4f, 10f };

        internal static readonly int[] RankEquipmentStage = { 0, 1, 2, 3, 4, 5, 7 };

        internal static int RankFromRoll(double roll01)
        {
            float total = 0f;
            for (int i = 0; i < RankWeight.Length; i++) total += RankWeight[i];
            // The roll is clamped below 1 so the mark stays under the total; e.g. 0.55 gives 55,
            // past F (28) and E (24) into D.
            float mark = (float)Math.Max(0, Math.Min(0.999999, roll01)) * total;
            for (int i = 0; i < RankWeight.Length; i++)
            {
                if (mark < RankWeight[i]) return i;
                mark -= RankWeight[i];
            }
            return RankWeight.Length - 1;
        }

        internal static int ClampRank(int rank)
        {
            return Math.Max(0, Math.Min(Ranks.Length - 1, rank));
        }

        /// <summary>One character wears one life's own rank; the shared body mirror still covers unrelated humanoids.</summary>
        internal static int ShownRank(bool adventurer, int ownRank, int publishedBodyRank)
        {
            return ClampRank(adventurer ? ownRank : publishedBodyRank);
        }

        internal static float RankPowerOf(int rank) { return RankPower[ClampRank(rank)]; }
        internal static float RankPriceOf(int rank) { return RankPrice[ClampRank(rank)]; }
        /// <summary>Regeneration multiplier for a bonus; invalid bonuses give 1, the bonus is capped at 10.</summary>
        internal static float RegenFactor(float bonus)
        {
            // A NaN or negative bonus gives 1; a bonus of 15 gives 11.
            return float.IsNaN(bonus) || bonus < 0f ? 1f : 1f + Math.Min(bonus, 10f);
        }
    }
}
