using HarmonyLib;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// Lets Badigadi turn lethal damage into an eight-second fall instead of a death.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BadigadiImmortalPatch
    {
        /// <summary>
        /// Low priority runs this after other prefixes, so Endure sees the hit they leave.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (__instance != null && __instance.IsOwner())
            {
                __instance.GetComponent<BadigadiMaster>()?.Endure(hit);
            }
        }
    }
}
