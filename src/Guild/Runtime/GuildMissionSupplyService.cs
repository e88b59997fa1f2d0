/*
 * Carries out a delivery toward a gather contract. It first checks that the contract belongs to
 * this player, world, board and day window and is still open. It then asks GuildMissionSupplyRules
 * how many of the objective item to hand over, builds the updated contract through
 * GuildMissionContractRules, removes the items and saves the new contract through the store. Any
 * failure after removal tries to add back exactly what left the inventory.
 */
using PRIRONOR.Guild.Missions;
using UnityEngine;

namespace PRIRONOR.Guild.Runtime
{
    // Resolves the delivered item through ObjectDB and takes the amount from the player's own inventory.
    internal sealed class GuildMissionSupplyService
    {
        private readonly PRIRONOR.Guild.Persistence.GuildMissionContractStore _store;
        internal GuildMissionSupplyService(PRIRONOR.Guild.Persistence.GuildMissionContractStore store) { _store = store; }

        /// <summary>
        /// Returns NotReady on any failed precondition and NoItems when the rule yields zero or
        /// less; delivered is set only on success. The day window is inclusive: accepted on day 4
        /// and expiring on day 6 allows days 4, 5 and 6.
        /// </summary>
        internal GuildMissionSupplyResult TryDeliver(Player player, GuildMissionContract contract, string worldId, string boardId, long worldDay, out int delivered)
        {
            delivered = 0;
            if (player == null || player.IsDead() || !player.IsOwner() || contract == null || _store == null ||
                contract.PlayerId != player.GetPlayerID() || contract.Mission.Type != GuildMissionType.Gather ||
                !string.Equals(contract.WorldId, worldId, System.StringComparison.Ordinal) ||
                !string.Equals(contract.BoardId, boardId, System.StringComparison.Ordinal) ||
                worldDay < contract.AcceptedDay || worldDay > contract.ExpirationDay ||
                (contract.State != GuildMissionContractState.Accepted && contract.State != GuildMissionContractState.InProgress)) return GuildMissionSupplyResult.NotReady;

            Inventory inventory = player.GetInventory();
            ObjectDB db = ObjectDB.instance;
            GameObject itemPrefab = db != null ? db.GetItemPrefab(contract.Mission.ObjectiveId) : null;
            ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (inventory == null || drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return GuildMissionSupplyResult.NotReady;
            string itemName = drop.m_itemData.m_shared.m_name;
            int before = inventory.CountItems(itemName);
            int amount = GuildMissionSupplyRules.DeliverableAmount(contract.Progress, contract.Mission.ObjectiveCount, before);
            if (amount <= 0) return GuildMissionSupplyResult.NoItems;

            GuildMissionContract next;
            // The next contract is computed with a fresh evidence id before anything is removed,
            // so rejected evidence leaves the inventory untouched.
            if (!GuildMissionContractRules.TryApplyEvidence(contract, System.Guid.NewGuid().ToString("N"),
                contract.Mission.ObjectiveId, amount, worldDay, out next)) return GuildMissionSupplyResult.NotReady;

            int removedBeforeFailure = before;
            try
            {
                inventory.RemoveItem(itemName, amount);
                // Removal is measured by recounting: with 12 held and 5 requested, a count of 7
                // afterwards gives removed 5; any other result puts back exactly the number that
                // left.
                int removed = removedBeforeFailure - inventory.CountItems(itemName);
                if (removed != amount)
                {
                    RestoreItems(inventory, itemPrefab, itemName, removed);
                    return GuildMissionSupplyResult.DeliveryFailed;
                }
                // Saving is the last step; if the store refuses the update, the full amount is
                // added back.
                if (!_store.TryUpdate(player, next))
                {
                    RestoreItems(inventory, itemPrefab, itemName, amount);
                    return GuildMissionSupplyResult.PersistenceFailed;
                }
                delivered = amount;
                return GuildMissionSupplyResult.Delivered;
            }
            catch (System.Exception ex)
            {
                // An exception can come partway through removal, so the loss is recounted from the
                // pre-removal count rather than assumed to be the full amount.
                int removed = removedBeforeFailure - inventory.CountItems(itemName);
                RestoreItems(inventory, itemPrefab, itemName, removed);
                Debug.LogWarning("PRIRONOR.Guild could not complete a supply delivery; removed items were restored. " + ex.Message);
                return GuildMissionSupplyResult.DeliveryFailed;
            }
        }

        /// <summary>
        /// Adds the prefab back and checks the count rose by exactly amount, logging an error
        /// otherwise; zero or negative amounts, or a missing inventory or prefab, do nothing.
        /// </summary>
        private static void RestoreItems(Inventory inventory, GameObject itemPrefab, string itemName, int amount)
        {
            if (inventory == null || itemPrefab == null || amount <= 0) return;
            int before = inventory.CountItems(itemName);
            inventory.AddItem(itemPrefab, amount);
            if (inventory.CountItems(itemName) - before != amount)
                Debug.LogError("PRIRONOR.Guild could not fully restore items after a failed supply delivery.");
        }
    }
}
