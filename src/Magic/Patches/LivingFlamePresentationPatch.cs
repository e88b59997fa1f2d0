/*
 * Attaches the living flame view to every player object after native Awake finishes.
 */
using HarmonyLib;
using PRIRONOR.Magic.Presentation.Utility;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class LivingFlamePresentationPatch
    {
        private static void Postfix(Player __instance) => LivingFlameView.Attach(__instance);
    }
}
