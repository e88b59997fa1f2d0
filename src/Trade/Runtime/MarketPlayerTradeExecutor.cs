/*
 * Applies one market trade operation to the local player's inventory: a purchase adds the product
 * and takes coins, and a sale takes one stack's worth of the item and adds coins. After the change
 * it records a receipt in the player's custom data and saves the profile. TryApply first compares
 * the operation with any stored receipt, so a repeated operation returns AlreadyApplied or
 * RequiresReview instead of running twice. Every change is checked by counting items by name
 * before and after. On a count mismatch, a failed receipt, a failed save or an exception, the
 * receipt entry is put back and the inventory is rolled back from those first counts. If the
 * rollback itself does not restore the counts, PersistReviewRequired writes a review marker and
 * the result is RequiresReview.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Trade.Market;
using UnityEngine;

namespace PRIRONOR.Trade.Runtime
{
    internal static class MarketPlayerTradeExecutor
    {
        /// <summary>
        /// Prefab name used to look up the coin item, and also the one item id a trade may not use.
        /// </summary>
        private const string CoinsPrefab = "Coins";
        /// <summary>
        /// Cap on AddItem calls inside one AddItems. An amount needing more stacks makes AddItems
        /// return false before it touches the inventory; with a max stack of 999, an amount of
        /// 300000 needs 301 calls and is refused.
        /// </summary>
        private const int MaximumStackMutationsPerTrade = 256;
        /// <summary>
        /// Custom-data key holding the receipt string; its raw prior value is captured and restored
        /// around every failed attempt.
        /// </summary>
        private const string ReceiptKey = "mt_trade_receipt_v1";

        /// <summary>
        /// Returns Applied only after the inventory change, the receipt record and the profile save
        /// have all succeeded. previousOperationSettled is passed through to receipt persistence
        /// and decides whether a different stored receipt may be replaced.
        /// </summary>
        internal static MarketPlayerTradeResult TryApply(
            Player player,
            MarketTradeOperation operation,
            GameObject itemPrefab,
            bool previousOperationSettled)
        {
            // Custom data is required because the receipt lives there; without it nothing can be
            // recorded.
            if (!CanApply(player, operation, itemPrefab) || player.m_customData == null)
            {
                return MarketPlayerTradeResult.Rejected;
            }
            MarketPlayerReceipt existing;
            // An unreadable receipt stops the trade before any inventory change and reports
            // PersistenceFailed.
            if (!MarketPlayerReceiptPersistence.TryRead(player.m_customData, out existing))
            {
                return MarketPlayerTradeResult.PersistenceFailed;
            }
            // A receipt for this same operation means it was already handled, so it is reported
            // instead of applied a second time.
            if (MarketPlayerReceiptPersistence.Matches(existing, operation))
            {
                return existing.State == MarketPlayerReceiptState.ReviewRequired
                    ? MarketPlayerTradeResult.RequiresReview
                    : MarketPlayerTradeResult.AlreadyApplied;
            }
            if (existing != null && !previousOperationSettled)
            {
                // Never overwrite another character operation that is not settled yet.
                return MarketPlayerTradeResult.Rejected;
            }

            Inventory inventory = player.GetInventory();
            ItemDrop itemDrop = itemPrefab.GetComponent<ItemDrop>();
            // A missing ObjectDB or Game instance leaves these null, which the check below turns
            // into Rejected.
            GameObject coinsPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinsPrefab) : null;
            ItemDrop coinsDrop = coinsPrefab != null ? coinsPrefab.GetComponent<ItemDrop>() : null;
            PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (inventory == null || itemDrop == null || itemDrop.m_itemData?.m_shared == null ||
                coinsDrop == null || coinsDrop.m_itemData?.m_shared == null || profile == null)
            {
                return MarketPlayerTradeResult.Rejected;
            }
            string coinName = coinsDrop.m_itemData.m_shared.m_name;
            string productName = itemDrop.m_itemData.m_shared.m_name;
            // Coins cannot be the traded item, because product and coin counts would then measure
            // the same stacks and the before/after checks could not tell them apart.
            if (string.IsNullOrEmpty(coinName) || string.IsNullOrEmpty(productName) ||
                string.Equals(operation.ItemId, CoinsPrefab, StringComparison.Ordinal))
            {
                return MarketPlayerTradeResult.Rejected;
            }

            string previousReceipt;
            // The raw string is kept so RestoreReceipt can put back exactly what was there, or
            // remove the key if nothing was.
            bool hadReceipt = player.m_customData.TryGetValue(ReceiptKey, out previousReceipt);
            ItemDrop.ItemData soldItem = null;
            ItemDrop.ItemData soldItemSnapshot = null;
            // A sale needs a single unequipped stack holding the whole quantity, plus room for the
            // coin payout. A purchase needs room for the product and at least AgreedTotal coins,
            // counted by name across all stacks.
            if (operation.Direction == MarketTradeDirection.PlayerSells)
            {
                soldItem = FindSellItem(inventory, operation.ItemId, operation.Quantity);
                if (soldItem == null || soldItem.m_equipped ||
                    !inventory.CanAddItem(coinsDrop.gameObject, operation.AgreedTotal))
                {
                    return MarketPlayerTradeResult.Rejected;
                }
                // The clone, set to the sold quantity, is what rollbacks add back, since the live
                // soldItem is removed or shrunk by the sale.
                soldItemSnapshot = soldItem.Clone();
                soldItemSnapshot.m_stack = operation.Quantity;
            }
            else if (!inventory.CanAddItem(itemPrefab, operation.Quantity) ||
                inventory.CountItems(coinName, -1, true) < operation.AgreedTotal)
            {
                return MarketPlayerTradeResult.Rejected;
            }

            // These counts are the baseline for every later check and for RollbackInventory, which
            // undoes the difference between current counts and these values.
            int beforeProduct = inventory.CountItems(productName, -1, true);
            int beforeCoins = inventory.CountItems(coinName, -1, true);
            // Set once the inventory has really been changed, so the catch block can skip rollback
            // when nothing was touched.
            bool changed = false;
            try
            {
                if (operation.Direction == MarketTradeDirection.PlayerBuys)
                {
                    // On a partial add, only the units actually added are removed again. For
                    // example, if 5 are requested and 3 land, 3 are removed; if that removal
                    // fails, the operation is marked for review.
                    if (!AddItems(inventory, itemPrefab, operation.Quantity))
                    {
                        int productAdded = inventory.CountItems(productName, -1, true) - beforeProduct;
                        return productAdded > 0 && !RemoveItems(inventory, productName, productAdded)
                            ? PersistReviewRequired(player, profile, operation, previousOperationSettled)
                            : MarketPlayerTradeResult.InventoryChanged;
                    }
                    changed = true;
                    // The return value of RemoveItem is not trusted; the recount decides. If 120
                    // coins were agreed but only 100 left the inventory, the product is removed
                    // and the 100 coins are added back.
                    inventory.RemoveItem(coinName, operation.AgreedTotal, -1, true);
                    int removedCoins = beforeCoins - inventory.CountItems(coinName, -1, true);
                    if (removedCoins != operation.AgreedTotal)
                    {
                        return RollbackPurchase(inventory, productName, beforeProduct, coinsPrefab, removedCoins)
                            ? MarketPlayerTradeResult.InventoryChanged
                            : PersistReviewRequired(player, profile, operation, previousOperationSettled);
                    }
                }
                else
                {
                    // Removes from the exact stack chosen by FindSellItem, not by name, so another
                    // stack of the same item is left alone.
                    if (!inventory.RemoveItem(soldItem, operation.Quantity))
                    {
                        return MarketPlayerTradeResult.InventoryChanged;
                    }
                    changed = true;
                    // A partial payout is undone by removing the coins that did land and adding
                    // back the snapshot.
                    if (!AddItems(inventory, coinsPrefab, operation.AgreedTotal))
                    {
                        int coinsAdded = inventory.CountItems(coinName, -1, true) - beforeCoins;
                        return RollbackSale(inventory, soldItemSnapshot, coinName, coinsAdded)
                            ? MarketPlayerTradeResult.InventoryChanged
                            : PersistReviewRequired(player, profile, operation, previousOperationSettled);
                    }
                }

                // The receipt is written only after the inventory matches the operation. If
                // writing fails, the old receipt string comes back and the inventory is reversed
                // from the baseline counts.
                if (!MarketPlayerReceiptPersistence.TryRecord(
                    player.m_customData,
                    operation,
                    previousOperationSettled))
                {
                    RestoreReceipt(player, hadReceipt, previousReceipt);
                    return RollbackInventory(
                        inventory,
                        operation,
                        productName,
                        coinName,
                        coinsPrefab,
                        soldItemSnapshot,
                        beforeProduct,
                        beforeCoins)
                            ? MarketPlayerTradeResult.PersistenceFailed
                            : PersistReviewRequired(player, profile, operation, previousOperationSettled);
                }

                // SavePlayerData refreshes the profile's copy of the player before Save writes it.
                // After a failed save the refresh is repeated once rollback succeeds, so the
                // profile no longer holds the traded state.
                profile.SavePlayerData(player);
                if (!profile.Save())
                {
                    RestoreReceipt(player, hadReceipt, previousReceipt);
                    bool rolledBack = RollbackInventory(
                        inventory,
                        operation,
                        productName,
                        coinName,
                        coinsPrefab,
                        soldItemSnapshot,
                        beforeProduct,
                        beforeCoins);
                    if (rolledBack)
                    {
                        profile.SavePlayerData(player);
                    }
                    return rolledBack
                        ? MarketPlayerTradeResult.PersistenceFailed
                        : PersistReviewRequired(player, profile, operation, previousOperationSettled);
                }
                return MarketPlayerTradeResult.Applied;
            }
            catch (Exception exception)
            {
                // The receipt is restored first. If changed is still false there is nothing to
                // undo, and a failing profile refresh downgrades the outcome to review.
                RestoreReceipt(player, hadReceipt, previousReceipt);
                bool rolledBack = !changed || RollbackInventory(
                    inventory,
                    operation,
                    productName,
                    coinName,
                    coinsPrefab,
                    soldItemSnapshot,
                    beforeProduct,
                    beforeCoins);
                if (rolledBack)
                {
                    try
                    {
                        profile.SavePlayerData(player);
                    }
                    catch (Exception saveException)
                    {
                        UnityEngine.Debug.LogError(
                            "MT Trade could not refresh the in-memory character save after a failed trade: " +
                            saveException.GetType().Name);
                        rolledBack = false;
                    }
                }
                // Only the exception type name is logged, not its message.
                UnityEngine.Debug.LogWarning(
                    "MT Trade could not persist a prepared player operation: " + exception.GetType().Name);
                return rolledBack
                    ? MarketPlayerTradeResult.PersistenceFailed
                    : PersistReviewRequired(player, profile, operation, previousOperationSettled);
            }
        }

        /// <summary>
        /// Only the local, owning, living player may trade. The operation must be valid, in
        /// SellerApplied state and addressed to this player id, and the prefab name must equal
        /// ItemId under ordinal comparison.
        /// </summary>
        private static bool CanApply(Player player, MarketTradeOperation operation, GameObject itemPrefab)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() &&
                MarketTradeOperationRules.IsValid(operation) &&
                operation.State == MarketTradeOperationState.SellerApplied &&
                operation.PlayerId == player.GetPlayerID() &&
                itemPrefab != null && string.Equals(Utils.GetPrefabName(itemPrefab), operation.ItemId,
                    StringComparison.Ordinal);
        }

        // First unequipped stack of the item that holds at least the requested quantity.
        internal static ItemDrop.ItemData FindSellItem(Inventory inventory, string itemId, int quantity)
        {
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                // Matching uses the drop prefab name, not the display name. A quantity spread over
                // several smaller stacks finds nothing and the sale is rejected.
                if (item != null && item.m_dropPrefab != null && item.m_stack >= quantity &&
                    !item.m_equipped && string.Equals(Utils.GetPrefabName(item.m_dropPrefab), itemId,
                        StringComparison.Ordinal))
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds in chunks of at most the max stack size. Returns true only if every AddItem call
        /// succeeds and the name count grows by exactly amount; zero or negative amounts return
        /// false.
        /// </summary>
        private static bool AddItems(Inventory inventory, GameObject prefab, int amount)
        {
            ItemDrop itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (inventory == null || itemDrop?.m_itemData?.m_shared == null || amount <= 0)
            {
                return false;
            }
            int before = inventory.CountItems(itemDrop.m_itemData.m_shared.m_name, -1, true);
            int remaining = amount;
            int maximumStack = Math.Max(1, itemDrop.m_itemData.m_shared.m_maxStackSize);
            // Ceiling division done in long so large amounts cannot overflow. For amount 2500 and
            // stack 999, (2500 + 998) / 999 = 3 calls of 999, 999 and 502.
            long mutations = ((long)amount + maximumStack - 1L) / maximumStack;
            if (mutations > MaximumStackMutationsPerTrade)
            {
                return false;
            }
            while (remaining > 0)
            {
                int stack = Math.Min(remaining, maximumStack);
                if (!inventory.AddItem(prefab, stack))
                {
                    // Stops at the first refused chunk; chunks added before it stay, and callers
                    // measure them through counts.
                    break;
                }
                remaining -= stack;
            }
            return remaining == 0 && inventory.CountItems(itemDrop.m_itemData.m_shared.m_name, -1, true) - before == amount;
        }

        /// <summary>
        /// Succeeds only when the count drops by exactly amount. Because zero or negative amounts
        /// return false, callers skip the call when there is nothing to remove.
        /// </summary>
        private static bool RemoveItems(Inventory inventory, string itemName, int amount)
        {
            if (inventory == null || string.IsNullOrEmpty(itemName) || amount <= 0)
            {
                return false;
            }
            int before = inventory.CountItems(itemName, -1, true);
            inventory.RemoveItem(itemName, amount, -1, true);
            return before - inventory.CountItems(itemName, -1, true) == amount;
        }

        /// <summary>
        /// Each half of the undo is skipped when its delta is zero or below. The result is true
        /// only when both the product removal and the coin refund succeed.
        /// </summary>
        private static bool RollbackPurchase(
            Inventory inventory,
            string productName,
            int beforeProduct,
            GameObject coinPrefab,
            int removedCoins)
        {
            int added = inventory.CountItems(productName, -1, true) - beforeProduct;
            bool removedProduct = added <= 0 || RemoveItems(inventory, productName, added);
            bool restoredCoins = removedCoins <= 0 || AddItems(inventory, coinPrefab, removedCoins);
            if (!removedProduct || !restoredCoins)
            {
                UnityEngine.Debug.LogError("MT Trade could not fully roll back a failed purchase; operation requires review.");
            }
            return removedProduct && restoredCoins;
        }

        /// <summary>
        /// A null snapshot counts as a failed restore, so the result then asks for review.
        /// </summary>
        private static bool RollbackSale(
            Inventory inventory,
            ItemDrop.ItemData soldItem,
            string coinName,
            int addedCoins)
        {
            bool removedCoins = addedCoins <= 0 || RemoveItems(inventory, coinName, addedCoins);
            bool restoredItem = soldItem != null && inventory.AddItem(soldItem);
            if (!removedCoins || !restoredItem)
            {
                UnityEngine.Debug.LogError("MT Trade could not fully roll back a failed sale; operation requires review.");
            }
            return removedCoins && restoredItem;
        }

        /// <summary>
        /// Recomputes both deltas from the baseline counts, so it can undo a trade that fully
        /// completed in memory. For example, in a buy with product 2→7 and coins 500→380, it
        /// removes 5 product and adds 120 coins.
        /// </summary>
        private static bool RollbackInventory(
            Inventory inventory,
            MarketTradeOperation operation,
            string productName,
            string coinName,
            GameObject coinPrefab,
            ItemDrop.ItemData soldItemSnapshot,
            int beforeProduct,
            int beforeCoins)
        {
            if (operation.Direction == MarketTradeDirection.PlayerBuys)
            {
                int added = inventory.CountItems(productName, -1, true) - beforeProduct;
                int removed = beforeCoins - inventory.CountItems(coinName, -1, true);
                bool removedProduct = added <= 0 || RemoveItems(inventory, productName, added);
                bool restoredCoins = removed <= 0 || AddItems(inventory, coinPrefab, removed);
                if (!removedProduct || !restoredCoins)
                {
                    UnityEngine.Debug.LogError("MT Trade could not fully roll back a purchase save; operation requires review.");
                }
                return removedProduct && restoredCoins;
            }
            int coinsAdded = inventory.CountItems(coinName, -1, true) - beforeCoins;
            bool removedCoins = coinsAdded <= 0 || RemoveItems(inventory, coinName, coinsAdded);
            bool restoredItem = soldItemSnapshot != null && inventory.AddItem(soldItemSnapshot);
            if (!removedCoins || !restoredItem)
            {
                UnityEngine.Debug.LogError("MT Trade could not fully roll back a sale save; operation requires review.");
            }
            return removedCoins && restoredItem;
        }

        /// <summary>
        /// Removing the key when none existed leaves no trace of a receipt that failed to record or
        /// save.
        /// </summary>
        private static void RestoreReceipt(
            Player player,
            bool hadReceipt,
            string previousValue)
        {
            if (hadReceipt)
            {
                player.m_customData[ReceiptKey] = previousValue;
            }
            else
            {
                player.m_customData.Remove(ReceiptKey);
            }
        }

        /// <summary>
        /// Returns RequiresReview whether or not the marker was written or saved; exceptions are
        /// logged and not rethrown.
        /// </summary>
        private static MarketPlayerTradeResult PersistReviewRequired(
            Player player,
            PlayerProfile profile,
            MarketTradeOperation operation,
            bool previousOperationSettled)
        {
            try
            {
                if (MarketPlayerReceiptPersistence.TryRecordReviewRequired(
                    player.m_customData,
                    operation,
                    previousOperationSettled))
                {
                    profile.SavePlayerData(player);
                    profile.Save();
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogError(
                    "MT Trade could not persist its character review marker: " +
                    exception.GetType().Name);
            }
            return MarketPlayerTradeResult.RequiresReview;
        }
    }
}
