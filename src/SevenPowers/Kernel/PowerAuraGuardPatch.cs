using HarmonyLib;
using PRIRONOR.SevenPowers.Badigadi;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.Public;

namespace PRIRONOR.SevenPowers.Kernel
{
    // Power guardians take less damage: on the owner, every hit except falls is scaled to 55%
    // before it is applied. The Badigadi master is left out.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PowerAuraGuardPatch
    {
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            // Only the owner scales the hit, so each hit is reduced once and not on every client.
            if (!__runOriginal || __instance == null || hit == null || !__instance.IsOwner() ||
                hit.m_hitType == HitData.HitType.Fall)
            {
                return;
            }

            if (__instance.GetComponent<BadigadiMaster>() != null)
            {
                return;
            }

            if (__instance.GetComponent<IPowerSeat>() == null &&
                __instance.GetComponent<OrstedBrain>() == null)
            {
                return;
            }

            // Scales every damage type of the hit to 55%, for example 100 becomes 55.
            hit.m_damage.Modify(0.55f);
        }
    }
}
