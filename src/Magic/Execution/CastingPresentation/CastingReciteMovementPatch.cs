/*
 * After status-effect speed modifiers are applied, IceLanceStatusEffect may adjust the speed,
 * ChronosphereRpc's time scale for the character multiplies it, and a reciting character's speed
 * is halved.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.Net;

namespace PRIRONOR.Magic.Execution.CastingPresentation
{
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    internal static class CastingReciteMovementPatch
    {
        private static readonly AccessTools.FieldRef<SEMan, Character> CharacterField = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static void Postfix(SEMan __instance, ref float speed)
        {
            IceLanceStatusEffect.ApplySpeed(__instance, ref speed);
            speed *= ChronosphereRpc.TimeScale(CharacterField(__instance));
            // For example, a speed of 4 with a time scale of 1 drops to 2 while reciting.
            if (CastingPresentationView.Reciting(CharacterField(__instance)))
            {
                speed *= 0.5f;
            }
        }
    }
}
