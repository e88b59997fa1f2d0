/*
 * Holds the hiring numbers: the daily wage scaled by rank, a two-day contract price, a per-day
 * availability roll from a hash of seed and day, and the check HireService polls while a hire
 * syncs.
 */
namespace PRIRONOR.Companions.Hiring
{
    using System;
    using PRIRONOR.Companions.Backpack;

    internal static class HiringRules
    {
        /// <summary>Roughly one in two of the world's adventurers is on the road on any given day.</summary>
        internal const int AvailablePercent = 55;

        internal const int ContractDays = 2;

        internal const float ConfirmSeconds = 1.5f;
        internal const float ConfirmTimeout = 6f;

        /// <summary>
        /// Example: an adventurer at stage 3 earns 15 * 2 = 30, and a rankPrice of 1.25 gives 37.5,
        /// rounded away from zero to 38. The result is never below 1.
        /// </summary>
        internal static int DailyWage(CompanionJob job, int worldStage, float rankPrice)
        {
            return Math.Max(1, (int)Math.Round(BackpackRules.Wage(job, worldStage) * rankPrice, MidpointRounding.AwayFromZero));
        }

        internal static int ContractPrice(int dailyWage)
        {
            return ContractDays * Math.Max(1, dailyWage);
        }

        /// <summary>
        /// The same seed and day always give the same answer; the hash runs in unchecked
        /// arithmetic, so overflow wraps.
        /// </summary>
        internal static bool AvailableToday(int npcSeed, long day)
        {
            return (Mix(npcSeed, day) % 100u) < (uint)AvailablePercent;
        }

        internal static HireCheck Check(long leaderOnZdo, long hirerId, float waited)
        {
            if (hirerId == 0L)
            {
                return HireCheck.Lost;
            }

            if (leaderOnZdo != 0L && leaderOnZdo != hirerId)
            {
                return HireCheck.Lost;
            }

            // Too soon to tell: the ZDO cannot have synced yet, so say nothing and look again.
            if (waited < ConfirmSeconds)
            {
                return HireCheck.Waiting;
            }

            if (leaderOnZdo == hirerId)
            {
                return HireCheck.Confirmed;
            }

            // A leader other than the hirer is lost at once. With no leader set, waiting goes on
            // until 6 seconds and then counts as lost.
            return waited >= ConfirmTimeout ? HireCheck.Lost : HireCheck.Waiting;
        }

        private static uint Mix(int a, long day)
        {
            unchecked
            {
                int x = a * unchecked((int)0x9E3779B1);
                x ^= (int)(uint)day * unchecked((int)0x85EBCA77);
                x ^= (int)(uint)(day >> 32);
                int h = x ^ (int)((uint)x >> 15);
                int r = h * unchecked((int)0x85EBCA77);
                return (uint)(r ^ (int)((uint)r >> 13));
            }
        }
    }
}
