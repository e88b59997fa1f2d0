/*
 * After a successful teleport of the local player, cancels fist combat and clears the
 * spear-teleport and knife-critical state held in the current session.
 */
using HarmonyLib;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Fists
{
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class FistTeleportPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            if (!__result || __instance != Player.m_localPlayer) return;
            MTSwordPlugin.Current?.Session?.Fists.CancelCombat();
            MTSwordPlugin.Current?.Session?.SpearTeleport.Clear();
            MTSwordPlugin.Current?.Session?.KnifeCritical.Clear();
        }
    }
}
