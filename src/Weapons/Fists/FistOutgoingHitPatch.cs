using HarmonyLib;

namespace PRIRONOR.Weapons.Fists
{
    // The local player's outgoing fist hit is adjusted before the target
    // applies it.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class FistOutgoingHitPatch
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // First priority so other Damage prefixes see the adjusted hit.
            PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current?.Session?.Fists
                .ModifyContact(__instance, hit);
        }
    }
}
