/*
 * Keeps one feather cape on any humanoid carrying OrstedCape. On Start, on the owning client,
 * every shoulder item that is not a feather cape is removed, one is added if none remains, and it
 * is equipped. Two Harmony prefixes hold this afterwards: unequipping a shoulder item on such a
 * humanoid is skipped, and equipping any shoulder item other than the feather cape is refused;
 * IsFeatherCape is the test both Start and the equip prefix use.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Orsted always wears the feather cape: any other shoulder item in his inventory is
    /// removed, and the cape is added and equipped when it is missing.
    /// </summary>
    public sealed class OrstedCape : MonoBehaviour
    {
        public const string CapePrefab = "CapeFeather";
        private const string CapeItemName = "$item_cape_feather";

        private void Start()
        {
            var humanoid = GetComponent<Humanoid>();
            var netView = GetComponent<ZNetView>();
            // A dead humanoid, or a client that does not own a valid network view, leaves the
            // inventory alone; without a valid view at all the sweep still runs.
            if (humanoid == null || humanoid.IsDead() ||
                netView != null && netView.IsValid() && !netView.IsOwner())
            {
                return;
            }

            var inventory = humanoid.GetInventory();
            if (inventory == null) return;

            var items = inventory.GetAllItems();
            ItemDrop.ItemData ours = null;
            // Walked from the end so removals do not shift entries still to be visited; with
            // several feather capes, ours ends on the lowest-index one and the others stay.
            for (var i = items.Count - 1; i >= 0; i--)
            {
                var item = items[i];
                if (item?.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) continue;
                if (IsFeatherCape(item)) ours = item;
                else inventory.RemoveItem(item);
            }

            if (ours == null) ours = inventory.AddItem(CapePrefab, 1, 1, 0, 0L, string.Empty, false, false);
            if (ours != null && !ours.m_equipped)
            {
                humanoid.EquipItem(ours, false);
            }
        }

        public static bool IsFeatherCape(ItemDrop.ItemData item)
        {
            if (item == null) return false;
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == CapePrefab) return true;
            return item.m_shared != null &&
                   (item.m_shared.m_name == CapeItemName || item.m_shared.m_name == CapePrefab);
        }
    }

    /// <summary>
    /// Keeps Orsted from taking off what hangs on his shoulders.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    internal static class OrstedUnequipCapePatch
    {
        /// <summary>
        /// Returning false skips the original UnequipItem, which here happens only for shoulder
        /// items on a humanoid carrying OrstedCape.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            return __instance == null ||
                   item?.m_shared == null ||
                   item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder ||
                   __instance.GetComponent<OrstedCape>() == null;
        }
    }

    /// <summary>
    /// Accepts Orsted's cape on his shoulders and declines all others.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class OrstedEquipCapePatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance == null ||
                item?.m_shared == null ||
                item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder ||
                __instance.GetComponent<OrstedCape>() == null ||
                OrstedCape.IsFeatherCape(item))
            {
                return true;
            }

            // The skipped EquipItem reports false to its caller.
            __result = false;
            return false;
        }
    }
}
