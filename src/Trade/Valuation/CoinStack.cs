/*
 * Replaces the coin item's max stack size and weight with two admin-only config values. Apply has
 * no effect until Bind has run, because it returns early while _size is null. The values reach
 * coin item data through Harmony postfixes on ItemDrop.Awake and ObjectDB.Awake. They reach the
 * coin prefab again whenever either setting changes.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Trade.Valuation
{
    internal static class CoinStack
    {
        internal const string CoinPrefab = "Coins";
        internal const string CoinToken = "$item_coins";
        private static ConfigEntry<int> _size;
        private static ConfigEntry<float> _weight;

        internal static void Bind(ConfigFile config)
        {
            _size = config.Bind("Economy", "CoinStackSize", 4000,
                new ConfigDescription("Max gold coins per inventory stack (vanilla 999). Fixed value: other mods that multiply stacks do not change it.",
                    new AcceptableValueRange<int>(999, 100000),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            _weight = config.Bind("Economy", "CoinWeight", 0.005f,
                new ConfigDescription("Weight of each gold coin (vanilla 0.1). 4000 coins at 0.005 weigh 20.",
                    new AcceptableValueRange<float>(0f, 0.1f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // On a runtime change only the ObjectDB coin prefab's shared data is rewritten
            // directly.
            _size.SettingChanged += delegate
            {
                ApplyToPrefab();
            };
            _weight.SettingChanged += delegate
            {
                ApplyToPrefab();
            };
        }

        internal static void Apply(ItemDrop.ItemData.SharedData shared)
        {
            // Coins are recognised by their shared name token, not the prefab name, so any
            // ItemDrop whose shared data carries that token is changed.
            if (shared == null || shared.m_name != CoinToken || _size == null)
            {
                return;
            }
            // The lower bounds keep values of at least 1 and 0 even if the range check were
            // bypassed.
            shared.m_maxStackSize = Mathf.Max(1, _size.Value);
            shared.m_weight = Mathf.Max(0f, _weight.Value);
        }

        internal static void ApplyToPrefab()
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinPrefab) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null)
            {
                Apply(drop.m_itemData.m_shared);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class CoinStackDropPatch
    {
        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes on the same method, so its
        /// values are the last written.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ItemDrop __instance)
        {
            if (__instance != null && __instance.m_itemData != null)
            {
                CoinStack.Apply(__instance.m_itemData.m_shared);
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class CoinStackDatabasePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix()
        {
            CoinStack.ApplyToPrefab();
        }
    }
}
