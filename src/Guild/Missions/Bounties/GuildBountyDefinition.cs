/*
 * Holds the fixed data of one guild bounty and the small rules that sort bounties on the board. A
 * definition derives its two save keys from its id, so each bounty's defeated flag and pending
 * gold are stored per id. The board rules use those states and the player's rank to decide whether
 * a bounty is offered, listed under contracts, shown as near the player's rank or previewed.
 */
namespace PRIRONOR.Guild.Missions.Bounties
{
    internal static class GuildBountyBoardRules
    {
        /// <summary>
        /// A bounty is offered only when it is neither finished nor under way and has no unpaid
        /// gold waiting.
        /// </summary>
        internal static bool Available(bool completed, bool active, int pendingGold) { return !completed && !active && pendingGold <= 0; }
        internal static bool InContracts(bool active, int pendingGold) { return active || pendingGold > 0; }
        /// <summary>
        /// Rank window: with playerRank 3 and nearest 0 the spread is 1, so required ranks 2, 3 and
        /// 4 pass. Ranks above playerRank + 1 never pass, whatever the spread.
        /// </summary>
        internal static bool NearRank(int required, int playerRank, int nearest)
        {
            return required <= playerRank + 1 && System.Math.Abs(required - playerRank) <= System.Math.Max(1, nearest);
        }
        /// <summary>
        /// Previews a bounty exactly two ranks ahead on world days 7, 17, 27 and so on; negative
        /// days never preview.
        /// </summary>
        internal static bool Preview(int required, int playerRank, long worldDay)
        {
            return required == playerRank + 2 && worldDay >= 0 && worldDay % 10 == 7;
        }
    }

    public sealed class GuildBountyDefinition
    {
        public string Id { get; }
        internal string DefeatedKey { get; }
        internal string PendingGoldKey { get; }
        public string NameKey { get; }
        public string TitleKey { get; }
        public string DescKey { get; }
        public string PrefabName { get; }
        public string BiomeNameKey { get; }
        public int RequiredRank { get; }
        public int GoldReward { get; }
        public int PointsReward { get; }
        public float BaseHealth { get; }
        public string WeaponPrefab { get; }
        public int PortraitIndex { get; }

        public GuildBountyDefinition(string id, string nameKey, string titleKey, string descKey, string prefabName, string biomeNameKey, int requiredRank, int goldReward, int pointsReward, float baseHealth, string weaponPrefab, int portraitIndex = -1)
        {
            // Both keys are built from the id, so two definitions sharing an id share saved state.
            Id = id; DefeatedKey = "mt_guild_bounty_defeated_" + id; PendingGoldKey = "PRIRONOR.Guild.Bounty.PendingGold." + id;
            NameKey = nameKey; TitleKey = titleKey; DescKey = descKey; PrefabName = prefabName; BiomeNameKey = biomeNameKey; RequiredRank = requiredRank;
            GoldReward = goldReward; PointsReward = pointsReward; BaseHealth = baseHealth; WeaponPrefab = weaponPrefab;
            PortraitIndex = portraitIndex;
        }
    }
}
