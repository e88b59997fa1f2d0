/*
 * Applies school effects and progression to hits from the local player's tagged magic projectiles.
 * The prefix snapshots the target's health, runs MagicSchoolEffects.Before on a proxy HitData, and
 * swaps the altered damage into the projectile for native OnHit. The postfix restores the original
 * damage and runs After and Wet. It then records a defeat and, if health fell, a useful cast.
 * HitSnapshot carries every value between the two.
 */
using HarmonyLib;
using PRIRONOR.Magic.Execution;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Progression;
using UnityEngine;

namespace PRIRONOR.Magic.Patches
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit), new System.Type[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) })]
    internal static class MagicProjectileProgressionPatch
    {
        private struct HitSnapshot
        {
            public Character Target;
            public float Health;
            public HitData Proxy;
            public HitData.DamageTypes Original;
            public int Rank;
        }

        private static void Prefix(Projectile __instance, Collider collider, out HitSnapshot __state)
        {
            __state = default;
            if (__instance == null || collider == null) return;
            MagicProjectileProgressionTag tag = __instance.GetComponent<MagicProjectileProgressionTag>();
            if (tag == null || tag.Owner == null || tag.Owner != Player.m_localPlayer) return;
            Character hit = collider.GetComponentInParent<Character>();
            // Self hits, dead targets and non-enemies leave the state empty, so the postfix does
            // nothing.
            if (hit == null || hit == tag.Owner || hit.IsDead() || !BaseAI.IsEnemy(tag.Owner, hit)) return;
            __state.Target = hit; __state.Health = hit.GetHealth();
            __state.Rank = MagicSchoolEffects.Rank(tag.Owner, tag.Spell);
            // A negative rank skips the school effects, but Target stays set, so the postfix still
            // records the defeat and the useful cast.
            if (__state.Rank < 0) return;
            __state.Original = __instance.m_damage;
            // The proxy carries the damage into the effect hooks with a neutral stagger
            // multiplier. Writing its damage back into the projectile makes native OnHit use the
            // altered values.
            __state.Proxy = new HitData { m_damage = __instance.m_damage, m_staggerMultiplier = 1f };
            MagicSchoolEffects.Before(tag.Owner, tag.Spell, hit, __state.Proxy, __state.Rank);
            __instance.m_damage = __state.Proxy.m_damage;
        }

        private static void Postfix(Projectile __instance, HitSnapshot __state)
        {
            if (__instance == null || __state.Target == null) return;
            MagicProjectileProgressionTag tag = __instance.GetComponent<MagicProjectileProgressionTag>();
            if (tag == null || tag.Owner == null || tag.Spell == null) return;
            if (__state.Proxy != null)
            {
                // Restoring the original damage confines the change to this one hit.
                __instance.m_damage = __state.Original;
                MagicSchoolEffects.After(tag.Owner, tag.Spell, __state.Target, __state.Proxy, __state.Rank,
                    __state.Health);
                MagicSchoolEffects.Wet(tag.Owner, tag.Spell, __state.Target);
            }
            MagicProgressionRuntime.RecordDefeat(tag.Owner, tag.Spell, __state.Target);
            // The 0.01 margin ignores tiny float differences; for example, 50 before and 49.995
            // after is not a useful cast.
            if (__state.Target.GetHealth() < __state.Health - 0.01f)
                MagicProgressionRuntime.RecordUsefulCast(tag.Owner, tag.Spell);
        }
    }
}
