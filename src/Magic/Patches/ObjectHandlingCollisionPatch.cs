/*
 * Harmony prefix on ImpactEffect.OnCollisionEnter. Returning false skips the original collision
 * handling when the object's grip blocks collision damage. Without a grip, the original runs.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.WorldParity;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(ImpactEffect), "OnCollisionEnter")]
    internal static class ObjectHandlingCollisionPatch
    {
        private static bool Prefix(ImpactEffect __instance)
        {
            ObjectHandlingGrip grip = __instance.GetComponent<ObjectHandlingGrip>();
            return grip == null || !grip.BlocksCollisionDamage;
        }
    }
}
