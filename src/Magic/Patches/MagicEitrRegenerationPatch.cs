/*
 * Rescales eitr regeneration for the local player only, with Priority.Last placing it after other
 * postfixes on ModifyEitrRegen.
 */
using HarmonyLib;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Resources;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    /// <summary>Applies the shared regeneration scale to native reserve regeneration.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
    [HarmonyPriority(Priority.Last)]
    internal static class MagicEitrRegenerationPatch
    {
        private static void Postfix(SEMan __instance, ref float __0)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetSEMan() != __instance || player.IsDead()) return;
            float max = player.GetMaxEitr();
            // Builds a rate that grows as eitr empties: at 0 of 100 eitr the base rate is doubled,
            // and at full it is 1x. A maximum of zero counts as full.
            float current = player.m_eiterRegen * (2f - Mathf.Clamp01(max > 0f ? player.GetEitr() / max : 1f));
            __0 = ManaRules.EitrRegenMultiplier(__0, current, max);
        }
    }
}
