/*
 * Two Harmony postfixes. One attaches and initializes a HotbarBindingCache on a HotkeyBar whenever
 * it is enabled. The other hides the game's combat key hints after each hint update while the full
 * or replacement HUD mode is on.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PRIRONOR.Hud.Bar;

[HarmonyPatch(typeof(HotkeyBar), "OnEnable")]
internal static class HotkeyBarElementsPatch
{
    private static void Postfix(HotkeyBar __instance)
    {
        if (__instance == null) return;
        var cache = __instance.GetComponent<HotbarBindingCache>();
        // Reuses an existing cache so repeated enables do not stack components, but Initialize
        // still runs on every enable.
        if (cache == null) cache = __instance.gameObject.AddComponent<HotbarBindingCache>();
        cache.Initialize(__instance);
    }
}

[HarmonyPatch(typeof(KeyHints), "UpdateHints")]
internal static class KeyHintsPatch
{
    private static readonly AccessTools.FieldRef<KeyHints, GameObject> CombatHints =
        AccessTools.FieldRefAccess<KeyHints, GameObject>("m_combatHints");

    private static void Postfix(KeyHints __instance)
    {
        if (__instance == null) return;
        bool full = PRIRONOR.Hud.Kernel.MTHudPlugin.FullHud != null && PRIRONOR.Hud.Kernel.MTHudPlugin.FullHud.Value;
        bool replacement = PRIRONOR.Hud.Kernel.MTHudPlugin.ReplaceValheim != null && PRIRONOR.Hud.Kernel.MTHudPlugin.ReplaceValheim.Value;
        // A missing HideCombatHints setting counts as on, whereas a missing FullHud or
        // ReplaceValheim counts as off.
        bool hideCombat = PRIRONOR.Hud.Kernel.MTHudPlugin.HideCombatHints == null || PRIRONOR.Hud.Kernel.MTHudPlugin.HideCombatHints.Value;
        if (!(full || replacement) || !hideCombat) return;
        GameObject combat = CombatHints(__instance);
        // Because this runs after every UpdateHints, hints the game turns back on are hidden again
        // on the next update.
        if (combat != null && combat.activeSelf) combat.SetActive(false);
    }
}
