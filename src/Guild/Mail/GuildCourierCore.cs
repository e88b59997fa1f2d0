/*
 * Defines a courier core item and the coin purchase that hands it out at a guild mailbox. Register
 * clones an existing item prefab once and adds it to the item manager. TryBuy checks the buyer,
 * distance and registration, then passes a PurchaseAccount over the player's inventory to
 * GuildCourierPurchaseRules.Execute. Execute runs a fixed order: check room, take coins, deliver
 * the core. It refunds the coins when delivery fails or throws.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Guild.Kernel;
using PRIRONOR.Guild.Localization;
using PRIRONOR.Guild.Models;
using PRIRONOR.Guild.World;
using UnityEngine;

namespace PRIRONOR.Guild.Mail
{
    internal static class GuildCourierCore
    {
        internal const string PrefabName = "MT_GuildCourierCore";
        internal const int Price = 150;

        internal static void Register(BepInEx.Logging.ManualLogSource logger)
        {
            // Returning early when the prefab already exists makes a repeated call a no-op instead
            // of a duplicate item.
            if (PrefabManager.Instance.GetPrefab(PrefabName) != null) return;
            var config = new ItemConfig
            {
                Name = Tr.Token("guild_courier_core_name"),
                Description = Tr.Token("guild_courier_core_description"),
                Icon = GuildPieceIcons.Load("guild_courier_core"),
                Amount = 1
            };
            // The item is a copy of the Amber prefab with a localized name, description and icon.
            var item = new CustomItem(PrefabName, "Amber", config);
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 20;
            item.ItemDrop.m_itemData.m_shared.m_weight = 0.3f;
            // If the model cannot be applied, the item is never added to the item manager.
            if (!GuildPieceModel.Apply(item.ItemPrefab, "guild_courier_core", false, logger, false)) return;
            item.ItemPrefab.AddComponent<GuildIconAssetLifetime>().Initialize("guild_courier_core");
            ItemManager.Instance.AddItem(item);
        }

        internal static bool TryBuy(Player player, Transform mailbox, out string message)
        {
            message = Tr.Get("guild_courier_purchase_failed");
            // 36 is a squared distance, so the buyer must stand within 6 units of the mailbox; the
            // failure message stays set on every false return.
            if (player == null || player != Player.m_localPlayer || player.IsDead() || mailbox == null || (player.transform.position - mailbox.position).sqrMagnitude > 36f || !GuildServiceAccess.RequireRegistration(player)) return false;
            GameObject core = ObjectDB.instance?.GetItemPrefab(PrefabName);
            ItemDrop coins = ObjectDB.instance?.GetItemPrefab("Coins")?.GetComponent<ItemDrop>();
            if (core == null || coins == null) return false;
            if (!GuildCourierPurchaseRules.Execute(new PurchaseAccount(player.GetInventory(), core, coins))) return false;
            message = Tr.Get("guild_courier_purchase_success");
            return true;
        }

        private sealed class PurchaseAccount : IGuildCourierPurchaseAccount
        {
            private readonly Inventory _inventory;
            private readonly GameObject _core;
            private readonly ItemDrop _coins;
            internal PurchaseAccount(Inventory inventory, GameObject core, ItemDrop coins) { _inventory = inventory; _core = core; _coins = coins; }
            public bool CanReceive { get { return _inventory != null && _inventory.CanAddItem(_core, 1); } }
            public bool TryPay(int amount)
            {
                string coins = _coins.m_itemData.m_shared.m_name;
                int before = _inventory.CountItems(coins);
                if (before < amount) return false;
                _inventory.RemoveItem(coins, amount);
                // Payment is judged by how many coins actually left the inventory; 200 before and
                // 50 after means 150 spent, so a 150 price passes, while any other difference is
                // refunded and the payment fails.
                int spent = before - _inventory.CountItems(coins);
                if (spent == amount) return true;
                Refund(spent);
                return false;
            }
            public bool TryDeliver() { return _inventory.AddItem(_core, 1); }
            public void Refund(int amount)
            {
                if (amount <= 0) return;
                // A debit that cannot be put back surfaces as an exception instead of a false
                // return.
                if (!_inventory.AddItem(_coins.gameObject, amount)) throw new InvalidOperationException("Guild courier purchase could not restore its coin debit.");
            }
        }
    }

    internal static class GuildCourierPurchaseRules
    {
        internal const int Price = 150;
        internal static bool Execute(IGuildCourierPurchaseAccount account)
        {
            // Room is checked before payment, so a full inventory fails without touching coins.
            if (account == null || !account.CanReceive || !account.TryPay(Price)) return false;
            bool delivered = false;
            // The finally block refunds the full price both when TryDeliver returns false and when
            // it throws.
            try { delivered = account.TryDeliver(); return delivered; }
            finally { if (!delivered) account.Refund(Price); }
        }
    }
}
