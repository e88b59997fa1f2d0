/*
 * Registers the rune-cast network handlers when a player starts. On a player's death or
 * destruction, these hooks cancel the local cast and clear that player's rune presentation. The
 * death hook and the destroy hook do the same work, so either ending clears both.
 */
using HarmonyLib;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Resources;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Player), "Start")]
    internal static class MagicCastNetworkRegistrationPatch
    {
        private static void Postfix() => CastRunePresentation.RegisterNetwork();
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class MagicCastDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            // Only the local player's ending cancels the cast, while every player's rune display
            // is cleared.
            if (__instance == Player.m_localPlayer)
                MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
            CastRunePresentation.ClearLocal(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class MagicCastDestroyPatch
    {
        private static void Prefix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
                MTMagicPlugin.Current?.CastCtrl?.CancelCurrentCast(true);
            CastRunePresentation.ClearLocal(__instance);
        }
    }
}
