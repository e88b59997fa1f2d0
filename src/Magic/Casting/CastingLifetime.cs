/*
 * Cancels the local player's current cast whenever the game could leave it stuck. Triggers are the
 * player component being disabled or destroyed, the app losing focus or pausing, death, a
 * successful teleport, the plugin disabling, and shared UI focus, the inventory or the menu
 * opening. Each path calls CancelCurrentCast(true), reaching the controller either through the
 * attached component or through the plugin's CastCtrl.
 */
using UnityEngine;
using HarmonyLib;
using PRIRONOR.Magic.Kernel;

namespace PRIRONOR.Magic.Casting
{
    /// Shared recovery point for Unity liveness and client death transitions.
    internal sealed class CastingLifetime : MonoBehaviour
    {
        private CastController _controller;
        internal static void Attach(Player player, CastController controller)
        {
            // Reuses an existing component, so calling Attach again rebinds the controller instead
            // of stacking components.
            var existing = player.GetComponent<CastingLifetime>()
                ?? player.gameObject.AddComponent<CastingLifetime>();
            existing._controller = controller;
        }
        private void OnDisable() => _controller?.CancelCurrentCast(true);
        private void OnDestroy() { _controller?.CancelCurrentCast(true); _controller = null; }
        private void OnApplicationFocus(bool focused) { if (!focused) _controller?.CancelCurrentCast(true); }
        private void OnApplicationPause(bool paused) { if (paused) _controller?.CancelCurrentCast(true); }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class CastingDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // Deaths of other players are ignored.
            if (__instance == Player.m_localPlayer)
                MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class CastingTeleportPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            // Cancels only when the teleport was accepted.
            if (__result && __instance == Player.m_localPlayer)
                MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
        }
    }

    [HarmonyPatch(typeof(MTMagicPlugin), "OnDisable")]
    internal static class CastingPluginDisablePatch
    {
        /// <summary>
        /// As a prefix, this runs before the plugin's own OnDisable.
        /// </summary>
        private static void Prefix(MTMagicPlugin __instance) => __instance.CastCtrl?.CancelCurrentCast(true);
    }

    /// Releases active and buffered Magic input when a shared UI focus is acquired.
    [HarmonyPatch]
    internal static class CastingUiFocusPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // The focus coordinator type is looked up by name inside the Foundation assembly.
            return AccessTools.Method(typeof(Foundation.Kernel.MTFoundationPlugin).Assembly
                .GetType("PRIRONOR.Foundation.Focus.FocusCoordinator"), "Acquire");
        }

        private static void Postfix() => MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    internal static class CastingInventoryPatch
    {
        /// <summary>
        /// As a prefix, this cancels the cast before the inventory is shown.
        /// </summary>
        private static void Prefix() => MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
    }

    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class CastingMenuPatch
    {
        private static void Prefix() => MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
    }
}
