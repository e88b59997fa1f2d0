/*
 * Harmony patches that keep game input from fighting the skill wheel. Camera look and ZInput
 * scroll are zeroed while it is open. The auto-run button reads false while the wheel is open, or
 * while its key is held by a player who is not bare-handed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Hud.Bar;
using PRIRONOR.Hud.Kernel;

namespace PRIRONOR.Hud.Wheel;

[HarmonyPatch]
internal static class SkillWheelPatches
{
    /// <summary>
    /// Patches each of the three ZInput button queries that take a name string; a query that is not
    /// found is skipped.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var zinput = typeof(ZInput);
        foreach (string name in new[] { "GetButtonDown", "GetButton", "GetButtonUp" })
        {
            var method = AccessTools.Method(zinput, name, new[] { typeof(string) });
            if (method != null) yield return method;
        }
    }

    private static void Postfix(string name, ref bool __result)
    {
        if (!__result || (name != "AutoRun" && name != "JoyAutoRun")) return;

        Player player = Player.m_localPlayer;
        if (player == null) return;
        var weapon = player.GetCurrentWeapon();
        bool barehandsAutoRun = !HotbarInputHelper.IsBareHands(player, weapon);
        // With the wheel closed, only players who are not bare-handed go on to the key check.
        if (!SkillWheelRenderer.IsOpen && !barehandsAutoRun) return;

        KeyCode autoRun = MTHudPlugin.SkillWheelKey != null ? MTHudPlugin.SkillWheelKey.Value : KeyCode.Q;
        bool held = Input.GetKey(autoRun) || ZInput.GetKey(autoRun);
        if (SkillWheelRenderer.IsOpen || held) __result = false;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
internal static class SkillWheelCameraPatch
{
    private static void Prefix(Player __instance, ref Vector2 mouseLook)
    {
        if (SkillWheelRenderer.IsOpen && __instance == Player.m_localPlayer) mouseLook = Vector2.zero;
    }
}

[HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
internal static class SkillWheelScrollPatch
{
    private static void Postfix(ref float __result)
    {
        if (SkillWheelRenderer.IsOpen) __result = 0f;
    }
}
