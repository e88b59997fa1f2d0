/*
 * Converts guild progress, stored as half-point counts, into ranks from 0 to 6 and back.
 * Thresholds are whole points that are doubled in long arithmetic before comparing, so doubling
 * cannot overflow int. RankPointsForContract looks up an award by the rank at acceptance. The top
 * rank also needs the high-risk merit that QualifiesForHighRiskMerit grants for late hunts.
 */
using System;
using System.Globalization;

namespace PRIRONOR.Guild.Missions
{
    public static class GuildRankProgressionRules
    {
        /// <summary>
        /// Ascending whole-point thresholds indexed by rank, e.g. rank 2 needs 1200 points, which
        /// is 2400 half points.
        /// </summary>
        static readonly int[] PointsRequired = { 0, 200, 1200, 4500, 11000, 27000, 60000 };
        static readonly int[] LegacyPointsRequired = { 0, 300, 1200, 3000, 7500, 18000, 40000 };

        static readonly int[] MissionPointsByRank =
        {
            20, 35, 65, 100, 180, 300, 600,
        };

        /// <summary>
        /// Converts the former point tally for existing saves without
        /// replaying missions.
        /// </summary>
        public static int LegacyRankFromHalfPoints(int halfPoints)
        {
            var rank = 0;
            for (var index = 1; index < LegacyPointsRequired.Length; index++)
            {
                // There is no early exit; because the thresholds ascend, the last one met wins,
                // e.g. 700 half points passes 600 but not 2400, giving rank 1.
                if (Math.Max(0, halfPoints) >= LegacyPointsRequired[index] * 2L)
                {
                    rank = index;
                }
            }

            return rank;
        }

        public static int RankPointsForContract(int acceptedRank)
        {
            // Ranks outside the table are clamped, so rank 9 awards 600 and a negative rank awards
            // 20.
            var index = Math.Max(
                0,
                Math.Min(MissionPointsByRank.Length - 1, acceptedRank));
            return MissionPointsByRank[index];
        }

        public static int PointsRequiredForRank(int rank)
        {
            var index = Math.Max(0, Math.Min(PointsRequired.Length - 1, rank));
            return PointsRequired[index];
        }

        public static int RankFromHalfPoints(int halfPoints, bool hasHighRiskMerit)
        {
            int clamped = Math.Max(0, halfPoints);
            int rank = 0;
            for (int index = 1; index < PointsRequired.Length; index++)
            {
                // Stops at the first unmet threshold; e.g. 130000 half points without merit meets
                // rank 6's 120000 but still ends at rank 5.
                if (clamped < PointsRequired[index] * 2L)
                {
                    break;
                }

                // The final rank also requires high-risk merit.
                if (index == 6 && !hasHighRiskMerit)
                {
                    break;
                }

                rank = index;
            }

            return rank;
        }

        public static int NextRank(int currentRank)
        {
            int clamped = Math.Max(0, Math.Min(6, currentRank));
            // -1 marks the top rank; inputs above 6 count as 6 and inputs below 0 count as 0.
            return clamped >= 6 ? -1 : clamped + 1;
        }

        /// <summary>
        /// Progress is visible in half-point steps.
        /// </summary>
        public static int HalfPointsNeeded(int currentRank, int halfPoints)
        {
            int next = NextRank(currentRank);
            if (next < 0)
            {
                return 0;
            }

            // Example: rank 1 with 1000 half points needs 2 × 1200 - 1000 = 1400 more; a surplus
            // returns 0.
            return (int)Math.Max(0, PointsRequired[next] * 2L - Math.Max(0, halfPoints));
        }

        public static bool QualifiesForHighRiskMerit(GuildMissionContract contract)
        {
            // Requires a hunt accepted at rank 5 or higher with a minimum world progress of 4 or
            // more, and then a late-campaign biome among its local biomes or as its destination.
            if (contract == null
                || contract.Mission == null
                || contract.Mission.Type != GuildMissionType.Hunt
                || contract.AcceptedRank < 5
                || contract.Mission.MinimumWorldProgress < 4)
            {
                return false;
            }

            foreach (string biome in contract.Mission.LocalBiomes)
            {
                if (IsLateCampaignBiome(biome))
                {
                    return true;
                }
            }

            return IsLateCampaignBiome(contract.Mission.DestinationBiome);
        }

        public static string FormatPoints(int halfPoints)
        {
            int clamped = Math.Max(0, halfPoints);
            int whole = clamped / 2;
            // Odd counts show a trailing .5, so 7 becomes 3.5 and 8 becomes 4; negative counts
            // show 0.
            return (clamped % 2) == 0
                ? whole.ToString(CultureInfo.InvariantCulture)
                : whole.ToString(CultureInfo.InvariantCulture) +
                    ".5";
        }

        static bool IsLateCampaignBiome(string biome)
        {
            return string.Equals(biome, "Plains", StringComparison.Ordinal)
                || string.Equals(biome, "Mistlands", StringComparison.Ordinal)
                || string.Equals(biome, "Ashlands", StringComparison.Ordinal);
        }
    }
}
