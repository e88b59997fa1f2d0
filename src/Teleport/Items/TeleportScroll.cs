/*
 * Registers a stackable consumable scroll cloned from Resin and hooks its use so it opens the
 * circle window for the local player instead of running the game's item handling. A Trader.Start
 * postfix adds the scroll to each trader's stock once, priced from the plugin's ScrollPrice
 * setting.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Models;
using PRIRONOR.Teleport.UI;
using UnityEngine;

namespace PRIRONOR.Teleport.Items
{
    internal static class TeleportScroll
    {
        internal static bool Is(ItemDrop.ItemData item)
        {
            // Matches by drop prefab name or by shared name token, so an item whose drop prefab
            // link is missing still counts when its name token matches.
            return item?.m_dropPrefab?.name == "MT_PergaminoGremio" ||
                item?.m_shared?.m_name == Tr.Token("tele_pergamino");
        }

        internal static bool Use(Player player, ItemDrop.ItemData item)
        {
            // Only the local player can open the window; the call reports false when the window
            // does not open, and hides the inventory only on success.
            if (player != Player.m_localPlayer || !CircleWindow.Open(player, null, item))
                return false;
            if (InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            return true;
        }

        internal static void Register()
        {
            // Amount 1 is the crafted quantity; the clone takes Resin's prefab and then has its
            // shared data overridden below.
            CustomItem item = new CustomItem("MT_PergaminoGremio", "Resin", new ItemConfig
            {
                Name = Tr.Token("tele_pergamino"),
                Description = Tr.Token("tele_pergamino_d"),
                Icon = TeleportArt.Sprite("pergamino_teletransporte"),
                Amount = 1
            });
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Consumable type, a stack limit of 10 and weight 0.2 replace Resin's values on the
            // shared data.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 10;
            shared.m_weight = 0.2f;
            TeleportModels.Apply(item.ItemPrefab, "pergamino_teletransporte", 1f, false);
            ItemManager.Instance.AddItem(item);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class ScrollUsePatch
    {
        /// <summary>
        /// __1 is UseItem's second argument, the item. Returning false skips the game's UseItem for
        /// every scroll, even for non-player humanoids or when the window fails to open.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __1)
        {
            if (!TeleportScroll.Is(__1))
                return true;
            if (__instance is Player player)
                TeleportScroll.Use(player, __1);
            return false;
        }
    }

    // First among the Trader.Start postfixes, so that a market seeded from m_items there sells the scroll too.
    [HarmonyPatch(typeof(Trader), "Start"), HarmonyPriority(Priority.First)]
    internal static class TraderScrollPatch
    {
        private static void Postfix(Trader __instance)
        {
            // Null when ObjectDB is not ready or the scroll was never registered, in which case
            // the trader is left unchanged.
            ItemDrop item = ObjectDB.instance?.GetItemPrefab("MT_PergaminoGremio")?.GetComponent<ItemDrop>();
            if (item == null)
                return;
            // Stops if the scroll is already listed, so repeated Start calls never add duplicates.
            for (int i = 0; i < __instance.m_items.Count; i++)
            {
                if (__instance.m_items[i]?.m_prefab == item)
                    return;
            }
            __instance.m_items.Add(new Trader.TradeItem
            {
                m_prefab = item,
                m_stack = 1,
                m_price = Mathf.Max(1, TeleportPlugin.ScrollPrice.Value),
                m_requiredGlobalKey = string.Empty
            });
        }
    }
}
