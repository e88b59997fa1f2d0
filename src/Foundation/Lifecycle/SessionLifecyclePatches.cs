/*
 * Ends the active focus session when the local player dies, spawns or is destroyed, and when the
 * game shuts down or is destroyed. World exit also resets the network integrity state. Each player
 * hook compares against Player.m_localPlayer, so other players' events are ignored.
 */
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Focus;

namespace PRIRONOR.Foundation.Lifecycle
{
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class LocalPlayerDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // As a prefix, the session closes before death handling runs.
            if (__instance == Player.m_localPlayer) MTFoundationPlugin.EndSession(FocusCloseReason.PlayerDeath);
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class LocalPlayerSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            // As a postfix, it runs once spawning completes, closing any session left from before.
            if (__instance == Player.m_localPlayer) MTFoundationPlugin.EndSession(FocusCloseReason.CharacterChanged);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class LocalPlayerDestroyPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer) MTFoundationPlugin.EndSession(FocusCloseReason.CharacterChanged);
        }
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    internal static class WorldExitPatch
    {
        private static void Prefix()
        {
            NetworkDestructionDiagnostics.Clear();
            MTFoundationPlugin.EndSession(FocusCloseReason.WorldExit);
        }
    }

    [HarmonyPatch(typeof(Game), "OnDestroy")]
    internal static class WorldDestroyPatch
    {
        /// <summary>
        /// Either exit path, or both, may run this pair, so Clear and EndSession can be reached
        /// twice on one exit.
        /// </summary>
        private static void Prefix()
        {
            NetworkDestructionDiagnostics.Clear();
            MTFoundationPlugin.EndSession(FocusCloseReason.WorldExit);
        }
    }
}
