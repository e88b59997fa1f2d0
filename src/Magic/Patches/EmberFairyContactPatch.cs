/*
 * Reports hostile contact to EmberFairyRpc when a damage RPC actually lowers a character's health,
 * checking in both directions. The prefix runs only on the owner, for a live target and a hit with
 * positive damage and a known attacker, and stores that attacker and the health before the hit in
 * a Snapshot. The postfix compares health afterwards and calls Observe for a player attacker and,
 * separately, for a player defender.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Execution.Utility;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class EmberFairyContactPatch
    {
        private static void Prefix(Character __instance, HitData hit, out Snapshot __state)
        {
            // A default Snapshot has a null Attacker, which makes the postfix return at once.
            __state = default;
            if (hit == null || !__instance.IsOwner() || __instance.IsDead() || hit.GetTotalDamage() <= 0f)
                return;

            Character attacker = hit.GetAttacker();
            if (attacker == null)
                return;
            __state = new Snapshot
            {
                Attacker = attacker,
                Health = __instance.GetHealth()
            };
        }

        private static void Postfix(Character __instance, Snapshot __state)
        {
            // A hit that did not lower health reports nothing; for example, 80 before and 80 after
            // skips both checks.
            if (__state.Attacker == null || __instance.GetHealth() >= __state.Health)
                return;

            if (__state.Attacker is Player assailant &&
                EmberFairyCombat.Hostile(assailant, __instance))
                EmberFairyRpc.Observe(assailant, __instance);

            if (__instance is Player defender &&
                EmberFairyCombat.Hostile(defender, __state.Attacker))
                EmberFairyRpc.Observe(defender, __state.Attacker);
        }

        internal struct Snapshot
        {
            internal Character Attacker;
            internal float Health;
        }
    }
}
