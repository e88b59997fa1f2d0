/*
 * Applies NpcPerceptionRules to vanilla AI. A last-priority FindEnemy postfix may filter the
 * chosen target, an IsEnemy postfix may adjust hostility between two non-null characters, and a
 * CanSeeTarget postfix can only turn true into false. Each postfix checks its Has…Rules flag
 * first, so the rule code runs only when such rules exist.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc.Perception;

[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
internal static class NpcTargetRulesPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(BaseAI __instance, ref Character __result)
    {
        if (NpcPerceptionRules.HasTargetRules) { NpcPerceptionRules.FilterTarget(__instance, ref __result); }
    }
}

[HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
internal static class NpcHostilityRulesPatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        if (NpcPerceptionRules.HasHostilityRules && a != null && b != null) { NpcPerceptionRules.AdjustHostility(a, b, ref __result); }
    }
}

[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new[] { typeof(Character) })]
internal static class NpcSightRulesPatch
{
    private static void Postfix(BaseAI __instance, Character target, ref bool __result)
    {
        if (__result && NpcPerceptionRules.HasSightRules && NpcPerceptionRules.SightBlocked(__instance, target)) { __result = false; }
    }
}
