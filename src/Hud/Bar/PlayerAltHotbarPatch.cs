/*
 * After each Update of the local, living, owned player while Alt is held, turns presses of number
 * keys, keypad keys or Hotbar buttons into UseHotbarItem calls. Presses that already reached
 * UseHotbarItem this frame are skipped using the frame stamps PlayerHotbarPatch records, so one
 * press is not used twice.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Hud.Bar;

[HarmonyPatch(typeof(Player), "Update")]
internal static class PlayerAltHotbarPatch
{
    private static readonly KeyCode[] NumberKeys =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
        KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8
    };
    private static readonly KeyCode[] KeypadKeys =
    {
        KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
        KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8
    };

    private static void Postfix(Player __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer
            || !__instance.IsOwner() || __instance.IsDead()) return;
        // Both ZInput and raw Input are checked; Alt counts if either reports it.
        bool alt = ZInput.GetKey(KeyCode.LeftAlt, false)
            || ZInput.GetKey(KeyCode.RightAlt, false)
            || Input.GetKey(KeyCode.LeftAlt)
            || Input.GetKey(KeyCode.RightAlt);
        if (!alt)
            return;
        if (!HotbarInputHelper.CanPlayerTakeInput(__instance))
            return;
        // Any open menu, inventory, chat, console, text field, map, store, free-fly camera, build
        // selection, radial or barber screen stops the redirect.
        if (Menu.IsVisible() || InventoryGui.IsVisible()
            || (Chat.instance != null && Chat.instance.HasFocus())
            || Console.IsVisible() || TextInput.IsVisible()
            || Minimap.IsOpen() || StoreGui.IsVisible()
            || GameCamera.InFreeFly() || global::Hud.IsPieceSelectionVisible()
            || global::Hud.InRadial() || PlayerCustomizaton.IsBarberGuiVisible())
            return;

        // Array entry i maps to hotbar index i+1 (1..8), matching the 1-based index that
        // UseHotbarItem and AltUsedAtFrame use.
        for (int i = 0; i < NumberKeys.Length; i++)
        {
            if ((Input.GetKeyDown(NumberKeys[i]) || Input.GetKeyDown(KeypadKeys[i])
                    || ZInput.GetButtonDown("Hotbar" + (i + 1)))
                && PlayerHotbarPatch.AltUsedAtFrame[i + 1] != Time.frameCount)
            {
                __instance.UseHotbarItem(i + 1);
            }
        }
    }
}
