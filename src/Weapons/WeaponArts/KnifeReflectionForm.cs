/*
 * Runs the knife reflection art. Capture snapshots nearby visible hostiles at cast, nearest first.
 * Execute then attacks each target in turn with one to three shadow strikes spaced in time. For
 * every strike, KnifeReflectionTargets.TryPose rechecks the target and finds a clear spot beside
 * it, MeleeArtEcho.SendShadow shows the shadow, and the target takes a hit carrying a share of the
 * damage. Targets that fail a recheck are skipped, and no new search is made.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.WeaponArts
{
    internal sealed class KnifeReflectionForm : WeaponArtForm
    {
        /// <summary>
        /// Shared across executions; Interlocked.Increment gives each execution its own number,
        /// which tags its shadows and hits.
        /// </summary>
        private static long _sequence;

        internal override int StrikePulses(WeaponArtDefinition d, int rank)
        {
            return AttackEchoRules.KnifeShadows(rank);
        }

        internal override void Capture(WeaponArtExecution execution)
        {
            execution.ReflectionTargets = KnifeReflectionTargets.Capture(execution.Player);
        }

        internal override IEnumerator Execute(WeaponArtExecution e)
        {
            // Applied to the execution's damage before the target check, so it happens even when
            // there are no targets.
            e.Damage.Modify(AttackEchoRules.KnifeShadowShare(e.Pulses));
            List<Character> targets = e.ReflectionTargets;
            if (targets == null || targets.Count == 0)
                yield break;
            // Shadows per target are clamped to 1 to 3 and speed to 1 to 2, so spacing runs from
            // 0.16 down to 0.08 seconds; a speed of 1.6 gives 0.1 seconds.
            int shadows = Mathf.Clamp(e.Pulses, 1, 3);
            float speed = Mathf.Clamp(e.Session.AttackSpeedFactor, 1f, 2f);
            var delay = new WaitForSeconds(0.16f / speed);
            long sequence = Interlocked.Increment(ref _sequence);
            // Damage and push are split evenly over the targets. With 2 targets and 3 shadows,
            // each hit carries half the damage, so each target takes 1.5 times the damage in
            // total.
            float share = 1f / targets.Count;
            for (int targetIndex = 0; targetIndex < targets.Count; targetIndex++)
            {
                for (int shadow = 0; shadow < shadows; shadow++)
                {
                    // Checked before every strike: the art ends once the execution is invalid or
                    // the player is more than 3 units from its position.
                    if (!e.ValidNow || (e.Player.transform.position - e.Position).sqrMagnitude > 9f)
                        yield break;
                    Character target = targets[targetIndex];
                    if (!KnifeReflectionTargets.TryPose(e, target, shadow,
                            out Vector3 start, out Vector3 direction, out Vector3 point))
                    {
                        // A failed pose still waits the normal delay, which keeps later strikes on
                        // the same schedule.
                        yield return delay;
                        continue;
                    }

                    MeleeArtEcho.SendShadow(e.Player, sequence,
                        start - Vector3.up * 1.1f, direction, speed, point);
                    // Cloned so that scaling one hit leaves the execution's damage unchanged for
                    // the rest.
                    HitData.DamageTypes share2 = e.Damage.Clone();
                    share2.Modify(share);
                    var hit = new HitData
                    {
                        m_damage = share2,
                        m_point = point,
                        m_dir = direction,
                        m_skill = e.Def.Skill,
                        m_pushForce = e.Def.Push * share,
                        m_staggerMultiplier = e.Def.Stagger,
                        m_blockable = true,
                        m_dodgeable = true,
                        m_statusEffectHash = WeaponArtRuntime.HitMarker
                    };
                    hit.SetAttacker(e.Player);
                    BasicAttackClassification.MarkDerived(hit, sequence);
                    target.Damage(hit);
                    yield return delay;
                }
            }
        }
    }

    /// Targets are snapshotted at cast and skipped if they are no longer
    /// valid. No new target search occurs afterwards.
    internal static class KnifeReflectionTargets
    {
        /// <summary>
        /// Capture and TryPose accept only hostiles within 8 units of the player's center that have
        /// a clear line to the player.
        /// </summary>
        internal const float Radius = 8f;
        internal const float SurfaceOffset = 1.2f;
        internal const float MaximumOwnerTravel = 3f;
        private static readonly float[] Angles = { 90f, -90f, 180f, 0f };

        internal static List<Character> Capture(Player player)
        {
            var results = new List<Character>();
            Vector3 origin = player.GetCenterPoint();
            List<Character> all = SwordQuery.All;
            for (int i = 0; i < all.Count; i++)
            {
                Character character = all[i];
                if (!WeaponArtExecution.Hostile(player, character))
                    continue;
                Vector3 center = character.GetCenterPoint();
                if ((center - origin).sqrMagnitude > Radius * Radius ||
                    Physics.Linecast(
                        origin,
                        center,
                        WeaponArtExecution.Obstacles,
                        QueryTriggerInteraction.Ignore))
                    continue;
                int at = results.Count;
                float distance = (center - origin).sqrMagnitude;
                // Insertion keeps the list sorted nearest first; equal distances stay in capture
                // order because the comparison is strict.
                while (at > 0 &&
                       (results[at - 1].GetCenterPoint() - origin).sqrMagnitude > distance)
                    at--;
                results.Insert(at, character);
            }
            return results;
        }

        internal static bool TryPose(
            WeaponArtExecution e,
            Character target,
            int shadow,
            out Vector3 origin,
            out Vector3 direction,
            out Vector3 point)
        {
            direction = origin = point = Vector3.zero;
            if (!e.ValidNow || !WeaponArtExecution.Hostile(e.Player, target))
                return false;
            Vector3 playerCenter = e.Player.GetCenterPoint();
            point = target.GetCenterPoint();
            if ((point - playerCenter).sqrMagnitude > Radius * Radius ||
                Physics.Linecast(
                    playerCenter,
                    point,
                    WeaponArtExecution.Obstacles,
                    QueryTriggerInteraction.Ignore))
                return false;
            Vector3 behindTarget = WeaponArtExecution.Flat(
                playerCenter - point,
                -e.Forward);
            float distance = target.GetRadius() + SurfaceOffset;
            // The shadow index picks the first angle tried. Shadow 0 tries 90, -90, 180 and 0
            // degrees, shadow 1 starts at -90, and shadow 2 starts at 180, so successive shadows
            // tend to appear on different sides.
            for (int i = 0; i < Angles.Length; i++)
            {
                Vector3 around = Quaternion.AngleAxis(
                    Angles[(shadow + i) % Angles.Length], Vector3.up) * behindTarget;
                // The spot sits the target's radius plus 1.2 units from its center. It is used
                // only if both the player-to-spot and spot-to-target lines are clear.
                origin = point + around * distance;
                if (Physics.Linecast(
                        playerCenter,
                        origin,
                        WeaponArtExecution.Obstacles,
                        QueryTriggerInteraction.Ignore) ||
                    Physics.Linecast(
                        origin,
                        point,
                        WeaponArtExecution.Obstacles,
                        QueryTriggerInteraction.Ignore))
                    continue;
                direction = (point - origin).normalized;
                return true;
            }
            // With every angle blocked, the outputs stay zero and the strike is skipped.
            return false;
        }
    }
}
