/*
 * Decides whether one kill advances a hunt contract. The contract must be Accepted or InProgress,
 * the mission must be a hunt, and the killed prefab must match ObjectiveId exactly, including
 * case, while biome names are compared ignoring case.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    /// <summary>
    /// Identifies contextual kill evidence without treating every creature in a
    /// valid mission biome as objective progress.
    /// </summary>
    public static class GuildMissionHuntEvidenceRules
    {
        public static bool Matches(
            GuildMissionContract contract,
            string targetPrefab,
            string targetBiome)
        {
            if (contract == null
                || string.IsNullOrWhiteSpace(targetPrefab)
                || string.IsNullOrWhiteSpace(targetBiome)
                || (contract.State != GuildMissionContractState.Accepted
                    && contract.State != GuildMissionContractState.InProgress))
            {
                return false;
            }

            var mission = contract.Mission;
            if (mission.Type != GuildMissionType.Hunt
                || !string.Equals(mission.ObjectiveId, targetPrefab, StringComparison.Ordinal))
            {
                return false;
            }

            // A set destination biome is the only biome that counts, and local biomes are checked
            // only for missions without one, so a destination hunt never advances from kills in
            // its local biomes.
            if (!string.IsNullOrWhiteSpace(mission.DestinationBiome))
            {
                return string.Equals(
                    mission.DestinationBiome,
                    targetBiome,
                    StringComparison.OrdinalIgnoreCase);
            }

            for (var index = 0; index < mission.LocalBiomes.Length; index++)
            {
                if (string.Equals(
                    mission.LocalBiomes[index],
                    targetBiome,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
