/*
 * After any character, player or not, takes damage or dies, every registered arbitrator within 30
 * m of its position is asked for a new decision.
 */
using HarmonyLib;

namespace PRIRONOR.Foundation.Npc
{
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class NpcDecisionDamagePatch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance != null) NpcArbitratorRegistry.RequestNear(__instance.transform.position, 30f);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class NpcDecisionDeathPatch
    {
        private static void Postfix(Character __instance)
        {
            if (__instance != null) NpcArbitratorRegistry.RequestNear(__instance.transform.position, 30f);
        }
    }
}
