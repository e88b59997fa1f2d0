/*
 * Adds a stamina bonus to the local player's food totals: 25 for each point of their best weapon
 * or style rank, with the rank clamped to 0 to 7.
 */
using HarmonyLib;

namespace PRIRONOR.Weapons.Progression
{
    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class WeaponStaminaPatch
    {
        private static void Postfix(Player __instance, ref float stamina)
        {
            // Other players keep their vanilla stamina, since HighestRank only knows the local
            // session's player.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            stamina += WeaponStaminaRules.Bonus(WeaponEncounterPower.HighestRank(__instance));
        }
    }

    internal static class WeaponStaminaRules
    {
        internal const float PerRank = 25f;

        internal static float Bonus(int bestRank)
        {
            // Example: a best rank of 4 adds 100; a rank of 9 is capped at 7 and adds 175.
            return PerRank * System.Math.Max(0, System.Math.Min(WeaponMasteryRules.MaximumRank, bestRank));
        }
    }
}
