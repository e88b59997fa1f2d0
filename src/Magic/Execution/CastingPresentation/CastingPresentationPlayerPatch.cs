using HarmonyLib;
using PRIRONOR.Magic.Presentation;

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    // The player, which the creature patch skips on purpose.
    [HarmonyPatch(typeof(Player), "Start")]
    internal static class CastingPresentationPlayerPatch
    {
        private static void Postfix(Player __instance)
        {
            // The player gets both the casting view and the levitation animation.
            CastingPresentationView.For(__instance);
            HumanoidLevitationAnimation.For(__instance);
        }
    }
}
