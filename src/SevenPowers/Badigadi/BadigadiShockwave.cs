/*
 * Deals an area blow each time an attack triggers on a Badigadi the local client owns. Strike
 * gathers colliders in a sphere ahead of him, hits each destructible at most once, and skips
 * himself, building pieces, dead characters and non-enemies. It then broadcasts the blast effect.
 * The collider buffer, dedupe set and hit template are static and shared across calls.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.SevenPowers.Badigadi
{
    /// <summary>
    /// Area blow in front of Badigadi, dealt each time one of his attacks triggers.
    /// </summary>
    internal static class BadigadiShockwave
    {
        /// <summary>
        /// Holds at most 64 colliders per strike; any beyond that are not hit.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Several colliders of one object resolve to the same destructible, which this set keeps
        /// to one hit.
        /// </summary>
        private static readonly HashSet<IDestructible> Done = new HashSet<IDestructible>();
        /// <summary>
        /// Reused template; each target receives a clone, so later changes do not reach earlier
        /// hits.
        /// </summary>
        private static readonly HitData Hit = new HitData();

        internal static void Strike(BadigadiMaster master)
        {
            Character attacker = master.Character;
            if (attacker == null || attacker.IsDead() || !master.HasAuthority || master.Reviving) { return; }
            // Center 2.43 m ahead and 1 m up with radius 4.725: the sphere reaches about 7.16 m in
            // front and about 2.3 m behind him.
            Vector3 center = attacker.transform.position +
                attacker.transform.forward * 2.43f + Vector3.up;
            float radius = 4.725f;
            int found = Physics.OverlapSphereNonAlloc(center, radius, Hits, ~0,
                QueryTriggerInteraction.Collide);
            Done.Clear();
            for (int i = 0; i < found; i++)
            {
                Collider hit = Hits[i];
                // Clears the slot so the static buffer does not hold the collider after this
                // strike.
                Hits[i] = null;
                if (hit == null) { continue; }
                IDestructible destructible = hit.GetComponentInParent<IDestructible>();
                if (destructible == null || !Done.Add(destructible)) { continue; }
                Component target = destructible as Component;
                // Skips his own object and anything under a building piece, so bases take no
                // damage.
                if (target == null || target.gameObject == attacker.gameObject ||
                    target.GetComponentInParent<Piece>() != null) { continue; }
                Character character = destructible as Character;
                if (character != null && (character.IsDead() || !BaseAI.IsEnemy(attacker, character))) { continue; }
                Vector3 impact = hit.ClosestPoint(center);
                Vector3 away = target.transform.position - attacker.transform.position;
                away.y = 0f;
                // When the target sits at his position, the push falls back to his facing.
                away = away.sqrMagnitude > 0.01f ? away.normalized : attacker.transform.forward;
                Hit.m_damage = new HitData.DamageTypes { m_blunt = 66f };
                if (character == null)
                {
                    // Trees and rocks also take chop and pickaxe damage.
                    Hit.m_damage.m_chop = 400f;
                    Hit.m_damage.m_pickaxe = 400f;
                }
                Hit.m_toolTier = 10;
                Hit.m_point = impact;
                // The push is tilted upward: away (1,0,0) plus (0,0.5,0) normalizes to about
                // (0.894,0.447,0).
                Hit.m_dir = (away + Vector3.up * 0.5f).normalized;
                Hit.m_pushForce = character != null ? 260f : 0f;
                Hit.m_staggerMultiplier = 2f;
                Hit.m_skill = Skills.SkillType.Unarmed;
                Hit.m_hitType = HitData.HitType.EnemyHit;
                Hit.SetAttacker(attacker);
                destructible.Damage(Hit.Clone());
            }
            Done.Clear();
            master.Fx(center, BadigadiMaster.FxBlast);
        }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    internal static class BadigadiShockwavePatch
    {
        /// <summary>
        /// Reads Attack's private m_character field, the humanoid performing the attack.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Actor =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static void Postfix(Attack __instance)
        {
            Humanoid character = Actor(__instance);
            BadigadiMaster master = character != null ? character.GetComponent<BadigadiMaster>() : null;
            // Only the owning client strikes, so a shockwave is not dealt once per connected
            // client.
            if (master != null && character.IsOwner())
            {
                BadigadiShockwave.Strike(master);
            }
        }
    }
}
