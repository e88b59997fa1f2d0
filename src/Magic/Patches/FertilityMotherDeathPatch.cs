/*
 * Tells FertilityTargets about every call to Character.OnDeath, before the native death handling
 * runs.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.World;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class FertilityMotherDeathPatch
    {
        private static void Prefix(Character __instance) =>
            FertilityTargets.MotherDied(__instance);
    }
}
