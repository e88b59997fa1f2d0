/*
 * Cancels Humanoid.StartAttack and reports it as failed whenever NpcWeaponReadiness.EnsureDrawn
 * returns false; otherwise the attack runs as normal.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Foundation.Npc;

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class NpcWeaponDrawPatch
{
    private static bool Prefix(Humanoid __instance, ref bool __result)
    {
        if (NpcWeaponReadiness.EnsureDrawn(__instance)) { return true; }
        __result = false;
        return false;
    }
}
