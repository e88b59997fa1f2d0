/*
 * High-priority prefix on UseHotbarItem for the local player that decides whether slots 1–8 invoke
 * an action slot instead of the item. Returning false skips the item use and returning true lets
 * it run. Which key state triggers actions depends on the SkillsWithAlt setting.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Hud.Bar;

[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
internal static class PlayerHotbarPatch
{
    /// <summary>
    /// Indexed by the 1-based hotbar index, leaving entry 0 unused; holds the frame on which an Alt
    /// press reached this prefix, so PlayerAltHotbarPatch does not repeat it.
    /// </summary>
    internal static readonly int[] AltUsedAtFrame = new int[9];

    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Player __instance, int index)
    {
        if (__instance == null || __instance != Player.m_localPlayer
            || !__instance.IsOwner() || __instance.IsDead() || index < 1 || index > 8)
            return true;
        bool alt = ZInput.GetKey(KeyCode.LeftAlt, false)
            || ZInput.GetKey(KeyCode.RightAlt, false)
            || Input.GetKey(KeyCode.LeftAlt)
            || Input.GetKey(KeyCode.RightAlt);
        // Stamped before the UI checks, so even an Alt press that ends in normal item use blocks
        // the duplicate.
        if (alt)
            AltUsedAtFrame[index] = Time.frameCount;
        if (Menu.IsVisible() || InventoryGui.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus())
            || Console.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible()
            || GameCamera.InFreeFly() || global::Hud.IsPieceSelectionVisible()
            || global::Hud.InRadial() || PlayerCustomizaton.IsBarberGuiVisible())
            return true;

        // While the skill wheel is open or the focus service reports focus, the key does nothing
        // at all, neither item nor action.
        if (Wheel.SkillWheelRenderer.IsOpen) return false;
        if (PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetFocus(out var focus) && focus.HasFocus)
            return false;

        // An unarmed player, or a missing action registry, keeps normal item use.
        if (!HotbarInputHelper.IsPlayerArmed(__instance))
            return true;

        if (!PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetActions(out var actions))
            return true;
        int slot = index - 1;
        // Registry slots are 0-based, so hotbar index 3 reads slot 2; an empty slot never takes
        // over the key.
        bool actionActive = actions.TryGetActiveSlotState(slot, out var state) && !state.IsEmpty;
        bool mastery = PRIRONOR.Hud.Kernel.MTHudPlugin.SkillsWithAlt != null
            && PRIRONOR.Hud.Kernel.MTHudPlugin.SkillsWithAlt.Value;

        // With SkillsWithAlt off, a plain press invokes a non-empty slot (passing false) and
        // Alt+key uses the item; with it on, Alt+key invokes the slot (passing true) and a plain
        // press uses the item.
        if (!mastery)
        {
            if (!alt && actionActive)
            {
                HotbarInputRules.LastInvokedSlot = slot;
                actions.InvokeSlot(slot, __instance.GetPlayerID(), false);
                return false;
            }
            return true;
        }
        if (alt && actionActive)
        {
            HotbarInputRules.LastInvokedSlot = slot;
            actions.InvokeSlot(slot, __instance.GetPlayerID(), true);
            return false;
        }
        return true;
    }
}
