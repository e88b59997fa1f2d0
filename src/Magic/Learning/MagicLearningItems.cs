/*
 * Registers two consumable scroll items cloned from the Resin prefab and takes over the use of
 * those scrolls and of the two grimoire prefabs. Register needs the vanilla prefabs to exist. The
 * use patch then maps the used item's prefab name to a teaching call in MagicLearningController
 * and removes one item only when that call returns true.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Definitions;
using UnityEngine;

namespace PRIRONOR.Magic.Learning
{
    internal static class MagicLearningItems
    {
        public const string SpellScrollId = "MT_MagicScroll";
        public const string GravityScrollId = "MT_GravityScroll";

        private static bool _registered;

        /// <summary>
        /// Unsubscribes itself first so the event fires it at most once per subscription. It
        /// returns without registering if it already ran or if Resin, the clone base, is not
        /// available yet.
        /// </summary>
        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            if (_registered || PrefabManager.Instance.GetPrefab("Resin") == null)
            {
                return;
            }

            // The spell scroll gets no requirements and no station, so no recipe is set up for it
            // here. The gravity scroll is crafted at the Galdr table from 3 DragonTear, 10 Crystal
            // and 10 Obsidian.
            RegisterScroll(SpellScrollId, "magic_scroll_name", "magic_scroll_desc",
                "papel_pergamino", 20);
            RegisterScroll(GravityScrollId, "gravity_scroll_name", "gravity_scroll_desc",
                "pergamino_gravedad", 5, new[]
                {
                    new RequirementConfig("DragonTear", 3, 0, true),
                    new RequirementConfig("Crystal", 10, 0, true),
                    new RequirementConfig("Obsidian", 10, 0, true)
                }, CraftingStations.GaldrTable);

            _registered = true;
        }

        private static void RegisterScroll(string id, string nameKey, string descriptionKey,
            string iconId, int stackSize, RequirementConfig[] requirements = null,
            string craftingStation = null)
        {
            // Name and description become $mtmagic_-prefixed localization tokens.
            ItemConfig configuration = new ItemConfig
            {
                Name = "$mtmagic_" + nameKey,
                Description = "$mtmagic_" + descriptionKey,
                Icon = CreateIcon(iconId),
                Requirements = requirements,
                CraftingStation = craftingStation
            };
            CustomItem item = new CustomItem(id, "Resin", configuration);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            // Turns the Resin clone into a consumable with the caller's stack size (20 or 5),
            // light weight and no trade value.
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = stackSize;
            shared.m_weight = 0.2f;
            shared.m_value = 0;
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Returns null when the icon service has no texture; otherwise it returns a sprite over
        /// the whole texture with a centred pivot and 100 pixels per unit.
        /// </summary>
        private static Sprite CreateIcon(string iconId)
        {
            Texture2D texture = IconService.GetIcon(iconId);
            return texture == null
                ? null
                : Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class MagicLearningScrollUsePatch
    {
        /// <summary>
        /// __0 and __1 are UseItem's inventory and item arguments. Returning true lets the original
        /// UseItem run, which happens only for items other than these scrolls and grimoires. For
        /// those items the original is always skipped, and a non-local character gets no effect.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Inventory __0, ItemDrop.ItemData __1)
        {
            string prefabName = __1?.m_dropPrefab?.name;
            MagicLearningSource source;
            if (prefabName == MagicLearningItems.SpellScrollId)
            {
                source = MagicLearningSource.MagicScroll;
            }
            else if (prefabName == MagicLearningItems.GravityScrollId)
            {
                source = MagicLearningSource.GravityScroll;
            }
            else if (prefabName == "MT_GrimorioRunico" || prefabName == "MT_GranGrimorio")
            {
                if (!(__instance is Player grimoirePlayer) || grimoirePlayer != Player.m_localPlayer)
                {
                    return false;
                }

                // Falls back to the player's own inventory when no inventory was passed.
                Inventory inventoryForGrimoire = __0 ?? grimoirePlayer.GetInventory();
                // One grimoire is removed only when the read taught a spell or raised a rank.
                if (MagicLearningController.TeachFromGrimoire(grimoirePlayer, prefabName == "MT_GranGrimorio"))
                {
                    inventoryForGrimoire.RemoveOneItem(__1);
                }

                return false;
            }
            else
            {
                return true;
            }

            if (!(__instance is Player player) || player != Player.m_localPlayer)
            {
                return false;
            }

            Inventory inventory = __0 ?? player.GetInventory();
            if (MagicLearningController.TeachFromScroll(player, source))
            {
                inventory.RemoveOneItem(__1);
            }

            return false;
        }
    }
}
