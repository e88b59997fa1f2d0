/*
 * Initializes the mud-fire interaction RPC when ZNet awakes. On each direct fire hit to a
 * character, it fires that interaction at the victim's centre. Burning ticks and hits classified
 * as derived basic attacks are skipped.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Magic.Execution.Net;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class MudFireRouterPatch
    {
        private static void Postfix() => MudFireInteractionRpc.Initialize();
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class MudFireCharacterImpactPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || hit.m_damage.m_fire <= 0f ||
                hit.m_hitType == HitData.HitType.Burning ||
                BasicAttackClassification.IsDerived(hit)) return;
            MudFireInteractionRpc.Fire(hit.GetAttacker(),
                __instance.GetCenterPoint());
        }
    }
}
