/*
 * Turns the local player's eitr spending outside the cast controller's transactional payments into
 * reserve experience. The prefix stores eitr before UseEitr, or -1 for any other player. The
 * postfix passes on the drop; for example, 30 to 22 gives 8.
 */
using HarmonyLib;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Progression;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.UseEitr))]
    internal static class MagicReserveTrainingPatch
    {
        private static void Prefix(Player __instance, out float __state) =>
            __state = __instance == Player.m_localPlayer ? __instance.GetEitr() : -1f;

        private static void Postfix(Player __instance, float __state)
        {
            if (__state < 0f || __instance == null) return;
            if (MTMagicPlugin.Current?.CastCtrl?.Mana?.IsTransactionalPayment ?? false) return;
            float eitr = __state - __instance.GetEitr();
            MagicProgressionRuntime.RecordReserveExperience(__instance, eitr);
        }
    }
}
