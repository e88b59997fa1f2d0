/*
 * Harmony postfixes on Character apply to any character for which FollowerStealth supplies a
 * factor. For such a character, the stealth factor and noise range are multiplied by that factor
 * unless ActorConcealment already reports the character hidden. Such characters also always report
 * a crouching posture.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    [HarmonyPatch(typeof(Character), "GetStealthFactor")]
    static class FollowerSightPatch
    {
        static void Postfix(Character __instance, ref float __result)
        {
            float factor;
            // Example: a factor of 0.5 halves the stealth value. When the character is hidden, the
            // original result is kept unchanged.
            if(!ActorConcealment.IsHidden(__instance)&&FollowerStealth.TryGetFactor(__instance,out factor)) __result*=factor;
        }
    }

    [HarmonyPatch(typeof(Character), "GetNoiseRange")]
    static class FollowerNoisePatch
    {
        static void Postfix(Character __instance, ref float __result)
        {
            float factor;
            if(!ActorConcealment.IsHidden(__instance)&&FollowerStealth.TryGetFactor(__instance,out factor)) __result*=factor;
        }
    }

    [HarmonyPatch(typeof(Character), "IsCrouching")]
    static class FollowerCrouchPosturePatch
    {
        static void Postfix(Character __instance, ref bool __result)
        {
            float ignored;
            // This check ignores concealment, and it only turns false into true, so a character
            // that is really crouching is unaffected.
            if(!__result&&FollowerStealth.TryGetFactor(__instance,out ignored)) __result=true;
        }
    }
}
