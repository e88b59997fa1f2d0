/*
 * Adds Touki body benefits to the local player's food totals after the original sums them: health
 * gains MaxHealth plus ToukiHealth, and stamina gains trained stamina from custom data plus
 * ToukiStamina. Eitr is left unchanged.
 */
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Touki.Resources;

namespace PRIRONOR.Touki.Progression
{
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class ToukiBodyVitalsPatch
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance == null || __instance != Player.m_localPlayer || __instance.m_customData is null)
            {
                return;
            }

            var benefit = ToukiBodyBenefits.Get(__instance);

            hp += benefit.MaxHealth + benefit.ToukiHealth;
            stamina += ToukiProgressionStore.TrainedStamina(__instance.m_customData) + benefit.ToukiStamina;
        }
    }
}
