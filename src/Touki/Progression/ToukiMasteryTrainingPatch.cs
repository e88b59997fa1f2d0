/*
 * After a skill rise, a physical skill on the local player invalidates the cached body benefits,
 * even before the other checks. A positive gain by an awakened player not wearing Mk also feeds
 * Dominion, scaled by the Mantle or no-Mantle mastery rate. Dominion is excluded so the nested
 * RaiseSkill cannot loop.
 */
using HarmonyLib;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    [HarmonyPatch(typeof(Player), nameof(Player.RaiseSkill))]
    internal static class ToukiMasteryTrainingPatch
    {
        private static void Postfix(Player __instance, Skills.SkillType skill, float value)
        {
            if (__instance == Player.m_localPlayer && ToukiBodyReader.IsPhysicalSkill(skill))
            {
                ToukiBodyBenefits.Invalidate();
            }

            if (__instance == null || __instance != Player.m_localPlayer || value <= 0f || skill == ToukiSkill.Dominion || !ToukiBodyReader.IsPhysicalSkill(skill) || !ToukiState.IsAwakenedFor(__instance) || ToukiState.WearingMk)
            {
                return;
            }

            var body = ToukiBodyReader.Read(__instance).Total;
            var dominionGain = value * (ToukiState.IsMantleActiveFor(__instance) ? ToukiConfig.MasteryWithMantle : ToukiConfig.MasteryWithoutMantle);

            // Once the Dominion level is above the cap the body allows, the gain is quartered.
            if (ToukiProgressionRules.LevelFromDominion(__instance.GetSkillLevel(ToukiSkill.Dominion)) > ToukiProgressionRules.BodyCap(body))
            {
                dominionGain *= 0.25f;
            }

            if (dominionGain > 0f)
            {
                __instance.RaiseSkill(ToukiSkill.Dominion, dominionGain);
            }
        }
    }
}
