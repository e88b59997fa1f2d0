/*
 * Makes the local player always rotate with the camera while a cast is active and magic focus is
 * held. An already-true result, other players, or no active cast keep the native value.
 */
using HarmonyLib;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Presentation.Utility;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.AlwaysRotateCamera))]
    internal static class MagicAimRotationPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result || __instance != Player.m_localPlayer ||
                MTMagicPlugin.Current?.CastCtrl is not { IsActive: true } controller ||
                !MagicActionProvider.HasMagicFocus(__instance))
                return;
            __result = true;
        }
    }
}
