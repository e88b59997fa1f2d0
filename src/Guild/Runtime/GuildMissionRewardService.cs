/*
 * Claims a finished contract by paying Coins and recording rank progress. The steps run in order:
 * preconditions, inventory room, the rules' claim, then persisting the claim with rank points
 * through the store. Coins are inserted last and measured by count difference. Full delivery
 * reports to the companion party and grants the first-of-type bonus. A short or throwing delivery
 * removes only the coins added and restores the earlier contract save string.
 */
using System;
using System.Globalization;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Missions;
using PRIRONOR.Guild.Persistence;

namespace PRIRONOR.Guild.Runtime
{
    /// <summary>
    /// Treats spendable Coins and rank progress as one reward boundary. All preconditions are checked
    /// first; if the coin insert is short, we remove only the partial delivery and restore the
    /// pre-claim contract save.
    /// </summary>
    internal sealed class GuildMissionRewardService
    {
        private const string CoinsPrefab = "Coins";
        private readonly GuildMissionContractStore _store;

        /// <summary>
        /// A null store makes every claim return NotReady.
        /// </summary>
        internal GuildMissionRewardService(GuildMissionContractStore store) => _store = store;

        internal GuildMissionRewardClaimResult TryClaim(Player player, GuildMissionContract contract)
        {
            if (player == null || player.IsDead() || !player.IsOwner() || player.m_customData == null
                || contract == null || contract.PlayerId != player.GetPlayerID() || _store == null)
                return GuildMissionRewardClaimResult.NotReady;

            var inventory = player.GetInventory();
            var coinsPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsPrefab) : null;
            // Computed from the mission reward and the rank held when the contract was accepted.
            int coinsAmount = GuildAscentRules.PaidReward(contract.Mission.Reward, contract.AcceptedRank);
            string coinsName = coinsPrefab != null ? coinsPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            if (inventory == null || coinsPrefab == null || string.IsNullOrEmpty(coinsName))
                return GuildMissionRewardClaimResult.DeliveryFailed;

            // An amount of zero skips the room check and the insert. A delivered count of 0 then
            // equals the amount, so the claim succeeds.
            if (coinsAmount > 0 && !inventory.CanAddItem(coinsPrefab, coinsAmount))
                return GuildMissionRewardClaimResult.InventoryFull;

            // The claimed contract is persisted before any coin is added.
            if (!GuildMissionContractRules.TryClaimReward(contract, out var claimed)) return GuildMissionRewardClaimResult.NotReady;
            // Captures the raw save, or its absence, for RestoreContractSave.
            bool hadSavedContracts = player.m_customData.TryGetValue("PRIRONOR.Guild.v2.MissionContracts", out string previousSave);
            int rankPoints = GuildRankProgressionRules.RankPointsForContract(contract.AcceptedRank);
            bool merit = GuildRankProgressionRules.QualifiesForHighRiskMerit(contract);
            if (!_store.TryClaimAndAddRankProgress(player, claimed, rankPoints, merit))
                return GuildMissionRewardClaimResult.PersistenceFailed;

            // The count difference lets us reverse only coins created by this operation and never touch
            // Coins the player already had.
            int before = inventory.CountItems(coinsName);
            try
            {
                if (coinsAmount > 0) inventory.AddItem(coinsPrefab, coinsAmount);
                // With 30 coins before, 25 requested and 45 afterwards, delivered is 15. That
                // falls short, so 15 are removed and the save is restored.
                int delivered = inventory.CountItems(coinsName) - before;
                if (delivered == coinsAmount)
                {
                    ICompanionPartyService companions;
                    if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetCompanionParty(out companions))
                        companions.ReportMissionCompleted(player, player.transform.position, contract.Mission.MinimumRank, rankPoints, merit);
                    // Reached only on full delivery.
                    GrantFirstOfType(player, contract.Mission.Type);
                    return GuildMissionRewardClaimResult.Claimed;
                }
                if (delivered > 0) inventory.RemoveItem(coinsName, delivered);
                RestoreContractSave(player, hadSavedContracts, previousSave);
                return GuildMissionRewardClaimResult.DeliveryFailed;
            }
            catch (Exception ex)
            {
                int delivered = inventory.CountItems(coinsName) - before;
                if (delivered > 0) inventory.RemoveItem(coinsName, delivered);
                RestoreContractSave(player, hadSavedContracts, previousSave);
                UnityEngine.Debug.LogWarning("PRIRONOR.Guild could not deliver mission reward; the contract claim was rolled back. " + ex.Message);
                return GuildMissionRewardClaimResult.DeliveryFailed;
            }
        }

        private static void GrantFirstOfType(Player player, GuildMissionType type)
        {
            // One flag per mission type. It is set before the 50 points are added, so the bonus is
            // tried at most once even if AddStandingPoints returns false.
            string key = "PRIRONOR.Guild.FirstType." + type.ToString();
            if (player.m_customData.ContainsKey(key) || MTGuildPlugin.Current == null) return;
            player.m_customData[key] = "1";
            if (MTGuildPlugin.Current.AddStandingPoints(player, 50, GuildHistoryKind.Bonus, type.ToString()))
                player.Message(MessageHud.MessageType.TopLeft, Localization.Tr.Format("guild_first_type_bonus", 50.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Puts back the exact earlier string, or removes the key if none existed.
        /// </summary>
        private static void RestoreContractSave(Player player, bool hadSavedContracts, string previousSave)
        {
            if (hadSavedContracts) player.m_customData["PRIRONOR.Guild.v2.MissionContracts"] = previousSave;
            else player.m_customData.Remove("PRIRONOR.Guild.v2.MissionContracts");
        }
    }
}
