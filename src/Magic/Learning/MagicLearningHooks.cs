/*
 * Harmony postfixes that route game events for the local player into MagicLearningController:
 * interacting with a runestone tries to teach from it, and equipping any item or spawning awakens
 * the player whenever a magic focus is present.
 */
using System;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Kernel;
using UnityEngine;

namespace PRIRONOR.Magic.Learning
{
    [HarmonyPatch(typeof(RuneStone), nameof(RuneStone.Interact))]
    internal static class MagicRuneStonePatch
    {
        /// <summary>
        /// Hold interactions and other characters are ignored; exceptions are logged rather than
        /// propagated out of the game's Interact call.
        /// </summary>
        private static void Postfix(RuneStone __instance, Humanoid character, bool hold)
        {
            if (hold || !(character is Player player) || player != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                MagicLearningController.TeachFromRunestone(player, __instance);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class MagicFocusAwakeningPatch
    {
        /// <summary>
        /// Runs after every equip, not only focus items; the focus check and Awaken decide whether
        /// anything happens.
        /// </summary>
        private static void Postfix(Humanoid __instance)
        {
            if (__instance is Player player &&
                player == Player.m_localPlayer &&
                MagicActionProvider.HasMagicFocus(player))
            {
                MagicLearningController.Awaken(player);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class MagicFocusAwakeningOnSpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer && MagicActionProvider.HasMagicFocus(__instance))
            {
                MagicLearningController.Awaken(__instance);
            }
        }
    }
}
