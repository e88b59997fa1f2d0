/*
 * Harmony prefix and postfix around Character.RPC_Damage. The prefix snapshots health only when
 * this instance owns a living, non-player, untamed character struck by an enemy player's unarmed
 * hit. The postfix sends a receipt through FistNetwork when health ended lower.
 */
using HarmonyLib;

namespace PRIRONOR.Weapons.Fists
{
    // Receipts are produced by the target character's owner after that exact
    // native HitData has lowered health. Environment objects are excluded.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class FistConfirmedHitPatch
    {
        internal struct Snapshot
        {
            internal Player Attacker;
            internal float Health;
        }

        private static void Prefix(Character __instance, HitData hit, out Snapshot __state)
        {
            // The default state has no attacker, so the postfix skips it.
            __state = default;
            if (hit == null || hit.m_skill != Skills.SkillType.Unarmed || !__instance.IsOwner() ||
                __instance.IsDead() || __instance.IsPlayer() || __instance.IsTamed() ||
                !(hit.GetAttacker() is Player attacker) || !BaseAI.IsEnemy(attacker, __instance))
            {
                return;
            }
            __state = new Snapshot { Attacker = attacker, Health = __instance.GetHealth() };
        }

        private static void Postfix(Character __instance, Snapshot __state)
        {
            // Hits that leave health unchanged produce no receipt.
            if (__state.Attacker != null && __instance.GetHealth() < __state.Health)
            {
                FistNetwork.Receipt(__instance, __state.Attacker);
            }
        }
    }
}
