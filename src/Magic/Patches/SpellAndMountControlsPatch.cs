/*
 * Harmony prefix that edits inputs before Player.SetControls uses them. It clears attack input
 * while a channel cheer is holding the player. It clears jump when RideJump returns true.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.CastingPresentation;
using PRIRONOR.Magic.Execution.SupportParity;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class SpellAndMountControlsPatch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool jump)
        {
            if ((attack || attackHold) &&
                CastingPresentationView.HoldsChannelCheer(__instance))
            {
                attack = false;
                attackHold = false;
            }

            // Because of short-circuiting, RideJump is called only when jump is pressed, and
            // clearing jump keeps that press from also reaching the normal jump.
            if (jump && AlliedAnimalBuff.RideJump(__instance))
            {
                jump = false;
            }
        }
    }
}
