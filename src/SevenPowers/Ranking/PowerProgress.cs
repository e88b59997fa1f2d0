/*
 * Ties the seat rules to the live world. The current rank is the highest-numbered seat still
 * unclaimed. Helpers tell whether a rank is shown, whether its holder may appear, which boss key
 * it needs, which biomes it uses and what scouting it costs. Boss requirements and scout costs
 * come from SevenPowersConfig.
 */
using PRIRONOR.SevenPowers.Kernel;
using PRIRONOR.SevenPowers.Localization;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Ranking
{
    internal static class PowerProgress
    {
        /// <summary>
        /// Counts down from seat 7 while seats are claimed: with 7 and 6 claimed this is 5, and
        /// with all seven claimed it is 0.
        /// </summary>
        internal static int Current => PowerRankingRules.CurrentRank(PowerRanking.ClaimedByPlayer);

        internal static bool IsRevealed(int rank) => PowerRankingRules.IsRevealed(rank, Current, PowerRanking.ClaimedByPlayer(rank));

        /// <summary>
        /// Only the current seat may appear; at 0, no rank matches.
        /// </summary>
        internal static bool MayAppear(int rank) => rank == Current;

        internal static string RequiredBoss(int rank)
        {
            switch (rank)
            {
                case PowerRankingRules.TechniqueGodRank: return SevenPowersConfig.TechniqueGodRequiredBoss;
                case PowerRankingRules.OrstedRank: return SevenPowersConfig.RequiredBoss;
                case PowerRankingRules.BadigadiRank: return SevenPowersConfig.BadigadiRequiredBoss;
                case PowerRankingRules.DemonGodRank: return SevenPowersConfig.DemonGodRequiredBoss;
                case PowerRankingRules.DeathGodRank: return SevenPowersConfig.DeathGodRequiredBoss;
                case PowerRankingRules.SwordGodRank: return SevenPowersConfig.SwordGodRequiredBoss;
                case PowerRankingRules.KalmanRank: return SevenPowersConfig.KalmanRequiredBoss;
                default: return null;
            }
        }

        internal static bool BossMet(int rank)
        {
            string requirement = RequiredBoss(rank);
            // A missing or empty requirement always passes. Otherwise the world's global key must
            // be set, and without a ZoneSystem the check fails.
            return string.IsNullOrEmpty(requirement) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(requirement));
        }

        internal static Heightmap.Biome Biomes(int rank)
        {
            switch (rank)
            {
                // Returned as combined flags; ranks outside 1 to 7 get None.
                case PowerRankingRules.TechniqueGodRank: return Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth;
                case PowerRankingRules.OrstedRank: return Heightmap.Biome.Mistlands | Heightmap.Biome.Plains | Heightmap.Biome.Mountain;
                case PowerRankingRules.BadigadiRank: return Heightmap.Biome.Mistlands | Heightmap.Biome.Mountain;
                case PowerRankingRules.DemonGodRank: return Heightmap.Biome.Mistlands | Heightmap.Biome.Plains;
                case PowerRankingRules.DeathGodRank: return Heightmap.Biome.Mistlands | Heightmap.Biome.Swamp;
                case PowerRankingRules.SwordGodRank: return Heightmap.Biome.Mountain;
                case PowerRankingRules.KalmanRank: return Heightmap.Biome.Plains | Heightmap.Biome.BlackForest;
                default: return Heightmap.Biome.None;
            }
        }

        internal static int ScoutCost(int rank) => PowerRankingRules.ScoutCost(rank,
            SevenPowersConfig.ScoutBaseCost, SevenPowersConfig.ScoutStepCost);
    }
}
