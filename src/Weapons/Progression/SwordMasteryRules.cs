/*
 * Sword-facing front for the shared mastery ladder: every member forwards to MasteryLadderRules,
 * and only Add changes its input first.
 */
using System;

namespace PRIRONOR.Weapons.Progression
{
    internal static class SwordMasteryRules
    {
        internal const int MaximumRank = MasteryLadderRules.MaximumRank;
        internal static int MaximumExperience { get { return MasteryLadderRules.MaximumExperience; } }

        internal static int MinimumExperience(int rank)
        {
            return MasteryLadderRules.MinimumExperience(rank);
        }

        internal static int NextThreshold(int rank)
        {
            return MasteryLadderRules.NextThreshold(rank);
        }

        internal static float ProgressToNextRank(int experience, int rank)
        {
            return MasteryLadderRules.ProgressToNextRank(experience, rank);
        }

        internal static int Rank(int experience)
        {
            return MasteryLadderRules.Rank(experience);
        }

        internal static int Add(int experience, int amount)
        {
            // Each sword grant is clamped to 0..100 before adding, so Add(0, 250) yields 100 and a
            // negative amount adds nothing.
            return MasteryLadderRules.Add(experience, Math.Min(100, Math.Max(0, amount)));
        }
    }
}
