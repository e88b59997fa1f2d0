using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    // The local player's attacks are gated by the fist runtime. Enemies keep
    // their own attack AI.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class FistRecoveryPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            // Other characters always pass; with no session or runtime the local player is not
            // blocked either.
            return __instance != Player.m_localPlayer ||
                   PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Session?.Fists.CanAttack != false;
        }

        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer)
            {
                PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Session?.Fists.OnAttackStarted();
            }
        }
    }

    // A staggered committed swing is not a completed combo action.
    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    internal static class FistInterruptedPatch
    {
        private static void Postfix(Character __instance)
        {
            // Only a stagger that actually took hold on the local player cancels combat.
            if (__instance != Player.m_localPlayer || !__instance.IsStaggering())
            {
                return;
            }
            PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Session?.Fists.CancelCombat();
            PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Session?.KnifeCritical.Clear();
        }
    }
}
