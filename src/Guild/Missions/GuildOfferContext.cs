using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Guild.Missions
{
    /// <summary>
    /// Everything needed to select one deterministic offer batch. Differences
    /// between worlds and boards come from their IDs and the current world day,
    /// rather than from chance taken at presentation time.
    /// </summary>
    public sealed class GuildOfferContext
    {
        public string WorldId { get; }
        public string BoardId { get; }
        public long WorldDay { get; }
        public WorldDate Date { get; }

        public WorldSeason Season => Date.Season;

        public int PlayerRank { get; }

        public int WorldProgress { get; }

        public string[] NearbyBiomes { get; }

        public GuildOfferContext(
            string worldId,
            string boardId,
            long worldDay,
            int playerRank,
            int worldProgress,
            string[] nearbyBiomes)
        {
            // Inputs are normalised here so the selectors never see null ids or biomes, a negative
            // day, a negative rank or negative progress.
            WorldId = worldId ?? string.Empty;
            BoardId = boardId ?? string.Empty;
            WorldDay = worldDay < 0 ? 0 : worldDay;
            // The season is derived from the clamped day, so a negative day reads as day 0.
            Date = WorldCalendarRules.GetDate(
                WorldDay,
                20);
            PlayerRank = playerRank < 0 ? 0 : playerRank;
            WorldProgress = worldProgress < 0 ? 0 : worldProgress;
            NearbyBiomes = nearbyBiomes ?? new string[0];
        }
    }
}
