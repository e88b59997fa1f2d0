/*
 * Pure rules for passing greetings. A standing rank maps to a tier, and distance, danger and the
 * last-greeted day decide whether to greet. A tier and seed then name one of two localization keys
 * for that tier. AllKeys lists every key that Key can produce.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Villages.Dialogue
{
    /// <summary>
    /// Passing greetings: standing shapes the greeting, once a day per hand.
    /// </summary>
    internal static class VillagerGreetingRules
    {
        internal const float GreetRange = 6f;
        internal const float TickSeconds = 0.5f;
        internal const int Variants = 2;

        /// <summary>
        /// Rank 0–1 is Newcomer, 2–3 Known, and 4 and up Renowned; without standing the rank is
        /// ignored and the tier is Stranger.
        /// </summary>
        internal static StandingTier Tier(bool hasStanding, int rank)
        {
            if (!hasStanding)
            {
                return StandingTier.Stranger;
            }
            if (rank >= 4)
            {
                return StandingTier.Renowned;
            }
            if (rank < 2)
            {
                return StandingTier.Newcomer;
            }
            return StandingTier.Known;
        }

        internal static bool ShouldGreet(long lastGreetedDay, long today, float distanceSquared, bool inDanger)
        {
            // Greets at most once per day value; range is compared squared, so 6 m means 36.
            return !inDanger && lastGreetedDay != today && distanceSquared <= GreetRange * GreetRange;
        }

        internal static string Key(StandingTier tier, int variantSeed)
        {
            if (variantSeed < 0)
            {
                // Negative seeds fold onto non-negatives (-1 becomes 0, -3 becomes 2), so the
                // suffix is never negative. Example: Known with seed 5 gives greet_pass_known_1.
                variantSeed = -(variantSeed + 1);
            }
            return "greet_pass_" + tier.ToString().ToLowerInvariant() + "_" + (variantSeed % Variants);
        }

        internal static void AllKeys(List<string> keys)
        {
            // Walks tier values 0 through Renowned, so it covers every tier only while the tiers
            // are numbered contiguously from 0.
            for (var t = 0; t <= (int)StandingTier.Renowned; t++)
            {
                for (var v = 0; v < Variants; v++)
                {
                    keys.Add(Key((StandingTier)t, v));
                }
            }
        }
    }
}
