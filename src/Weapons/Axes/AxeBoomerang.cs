/*
 * Implements an axe throw that flies out along an aimed line and comes back, damaging hostile
 * characters near its path on both legs. AxeBoomerangRules holds the constants and the readiness
 * test. AxeBoomerangRuntime checks the local player on each query, and TryExecute charges stamina,
 * sets the cooldown and starts a coroutine. The coroutine waits, picks an endpoint with
 * AimEndpoint, and calls HitSegment outward and then, after a further delay, back toward the
 * player. Each running throw is tracked in a list so Dispose can stop it, and every segment query
 * shares one collider buffer and one hit set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Presentation;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.MasteryArts;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes
{
    internal static class AxeBoomerangRules
    {
        internal const string ActionId = "axe_boomerang";
        internal const int RequiredRank = 4;
        internal const float StaminaCost = 26f;
        internal const double CooldownSeconds = 0d;
        internal const float BaseDamageMultiplier = .9f;
        internal const float BaseRange = 14f;
        internal const float Width = 1f;
        internal const float Knockback = 10f;
        internal const float Stagger = 1.2f;
        internal const float ReturnDelaySeconds = .4f;
        internal const float LaunchDelaySeconds = .14f;

        /// <summary>
        /// Checks run in a fixed order and the first failure wins, so an unequipped axe reports
        /// WrongWeapon even when stamina is also short. Non-finite time or stamina yields
        /// InvalidState before the cooldown and stamina comparisons, because a NaN would make both
        /// comparisons false and fall through to Ready.
        /// </summary>
        internal static AxeBoomerangAvailability Evaluate(bool axeEquipped, int masteryRank, float stamina, double now, double availableAt)
        {
            if (!axeEquipped) return AxeBoomerangAvailability.WrongWeapon;
            if (masteryRank < RequiredRank) return AxeBoomerangAvailability.NotLearned;
            if (!IsFinite(now) || !IsFinite(availableAt) || !IsFinite(stamina)) return AxeBoomerangAvailability.InvalidState;
            if (now < availableAt) return AxeBoomerangAvailability.Cooldown;
            if (stamina < StaminaCost) return AxeBoomerangAvailability.InsufficientStamina;
            return AxeBoomerangAvailability.Ready;
        }

        internal static float Range(int masteryRank)
        {
            return AxeArtRules.Range(BaseRange, masteryRank, RequiredRank);
        }

        internal static float DamageMultiplier(int masteryRank, float skillFactor)
        {
            return AxeArtRules.Damage(BaseDamageMultiplier, masteryRank, RequiredRank, skillFactor);
        }

        static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    internal sealed class AxeBoomerangRuntime : IDisposable
    {
        /// <summary>
        /// One in-flight throw. It holds the coroutine handle used to stop it and the weapon object
        /// equipped at launch, which later steps compare against so that a weapon swap ends the
        /// throw.
        /// </summary>
        sealed class Execution
        {
            internal Coroutine Routine;
            internal ItemDrop.ItemData Weapon;
        }

        const int ColliderCapacity = 128;
        const float BroadPhasePadding = 4f;
        static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
        static readonly WaitForSeconds LaunchDelay = new WaitForSeconds(AxeBoomerangRules.LaunchDelaySeconds);
        static readonly WaitForSeconds ReturnDelay = new WaitForSeconds(AxeBoomerangRules.ReturnDelaySeconds);
        readonly SwordPlayerSession _session;
        MTSwordPlugin _host;
        /// <summary>
        /// Shared non-alloc buffer for the broad-phase sphere query; HitSegment nulls every slot it
        /// reads so no collider references outlive a call.
        /// </summary>
        readonly Collider[] _colliders = new Collider[ColliderCapacity];
        readonly HashSet<int> _hitTargets = new HashSet<int>();
        readonly List<Execution> _executions = new List<Execution>(8);
        /// <summary>
        /// Time.timeAsDouble before which Availability reports Cooldown; only a successful
        /// TryExecute sets it.
        /// </summary>
        double _availableAt;
        bool _disposed;

        internal AxeBoomerangRuntime(SwordPlayerSession session) { _session = session; }

        /// <summary>
        /// Clamped at zero so an _availableAt in the past reads as no cooldown left.
        /// </summary>
        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal AxeBoomerangAvailability Availability
        {
            get
            {
                var player = _session.Player;
                // Requires the local, owning, living, non-teleporting, non-staggered player and
                // fewer than 16 throws in flight; only then does the rules check decide on weapon,
                // rank, stamina and cooldown.
                if (_disposed || player == null || player != Player.m_localPlayer || !player.IsOwner() ||
                    player.IsDead() || player.IsTeleporting() || player.IsStaggering() || _executions.Count >= 16) return AxeBoomerangAvailability.InvalidState;
                return AxeBoomerangRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Axes,
                    _session.WeaponMastery.Rank(WeaponMasteryKind.Axes), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt);
            }
        }

        /// <summary>
        /// Stamina, cooldown and mastery training are applied only after the coroutine has started;
        /// if StartCoroutine returns null the execution is removed and nothing is charged. The host
        /// is stored so Dispose can later stop the coroutines it started.
        /// </summary>
        internal bool TryExecute(out AxeBoomerangAvailability result)
        {
            result = Availability;
            if (_disposed || result != AxeBoomerangAvailability.Ready) return false;
            _host = MTSwordPlugin.Current;
            if (_host == null) return false;
            var player = _session.Player;
            var execution = new Execution { Weapon = player.GetCurrentWeapon() };
            _executions.Add(execution);
            execution.Routine = _host.StartCoroutine(Execute(player, execution));
            if (execution.Routine == null) { _executions.Remove(execution); return false; }
            player.UseStamina(WeaponTalents.Cost(player, AxeBoomerangRules.StaminaCost));
            _availableAt = Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Axes, AxeBoomerangRules.CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Axes, 3);
            return true;
        }

        IEnumerator Execute(Player player, Execution execution)
        {
            // The finally block removes this execution from the tracking list whether the throw
            // completes or exits early.
            try
            {
            yield return LaunchDelay;
            // After the launch delay the player must still be valid and unstaggered and must hold
            // the same weapon object captured at launch, otherwise the throw ends with its cost
            // already spent.
            if (!CanContinue(player) || player.IsStaggering() || player.GetCurrentWeapon() != execution.Weapon) yield break;
            var weapon = player.GetCurrentWeapon();
            if (weapon == null || weapon.m_shared?.m_skillType != Skills.SkillType.Axes) yield break;
            // Rank is read after the delay, so range and damage follow any rank change made during
            // it.
            var rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Axes);
            var start = player.transform.position + Vector3.up * 1.1f;
            var forward = player.transform.forward;
            forward.y = 0f; forward = forward.sqrMagnitude > .001f ? forward.normalized : Vector3.forward;
            var end = AimEndpoint(player, start, AxeBoomerangRules.Range(rank));
            var aim = end - start; aim.y = 0f;
            // Faces the player along the horizontal aim; a nearly vertical aim leaves the rotation
            // unchanged.
            if (aim.sqrMagnitude > .001f) player.transform.rotation = Quaternion.LookRotation(aim.normalized);
            HumanoidCombatPresentationRegistry.TryPlayWeaponGesture(player);
            MTSwordPlugin.Current?.AxeBoomerangVisual?.PlayNetworked(start, end, false);
            HitSegment(player, weapon, rank, start, end, false);
            // The bounce is an extra single hit near the outward endpoint, applied before the
            // return leg.
            if (SaintChoiceEffects.AxeBounces()) Bounce(player, weapon, rank, end);
            yield return ReturnDelay;
            if (!CanContinue(player) || player.IsStaggering() || player.GetCurrentWeapon() != execution.Weapon) yield break;
            // The return leg ends at the player's current position, so moving during the 0.4
            // second delay changes the return path.
            var finish = player.transform.position + Vector3.up * 1.1f;
            MTSwordPlugin.Current?.AxeBoomerangVisual?.PlayNetworked(end, finish, true);
            HitSegment(player, weapon, rank, end, finish, true);
            }
            finally { _executions.Remove(execution); }
        }

        /// <summary>
        /// Tests every hostile character in a sphere around the segment against a sampled curved
        /// path and damages each at most once. Example for a 14-unit throw: the sideways offset is
        /// 0.26 × 14 = 3.64 units, flipped on the return leg, and the broad-phase radius is 7 +
        /// 4.48 + 1 + 4 = 16.48, covering the curve plus the hit tolerance.
        /// </summary>
        void HitSegment(Player player, ItemDrop.ItemData weapon, int rank, Vector3 start, Vector3 end, bool returning)
        {
            var axis = end - start;
            var squaredDistance = axis.sqrMagnitude;
            var distance = Mathf.Sqrt(squaredDistance);
            // The hit direction falls back to the player's facing when start and end coincide.
            var add = squaredDistance > .0001f ? axis / distance : player.transform.forward;
            var side = new Vector3(axis.x, 0f, axis.z); side = side.sqrMagnitude > .001f ? side.normalized : Vector3.forward;
            var offset = Vector3.Cross(Vector3.up, side) * (returning ? -1f : 1f) * distance * .26f;
            var radius = distance * .5f + distance * .32f + 1f + BroadPhasePadding;
            var count = Physics.OverlapSphereNonAlloc((start + end) * .5f, radius, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            // A full buffer means characters may have been left out of the result, so the whole
            // segment deals no damage instead of hitting an arbitrary subset.
            if (count >= _colliders.Length) { ClearColliders(count); return; }
            // Damage is built once per segment and cloned for each target so every HitData carries
            // its own copy.
            var damage = weapon.GetDamage();
            damage.Modify(AxeBoomerangRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Axes)));
            _hitTargets.Clear();
            try
            {
            for (var index = 0; index < count; index++)
            {
                var collider = _colliders[index]; _colliders[index] = null;
                var target = collider != null ? collider.GetComponentInParent<Character>() : null;
                if (!IsHostile(player, target)) continue;
                var center = target.GetCenterPoint();
                // Starts from the nearest point on the straight segment, then checks 12 evenly
                // spaced samples (1/12 to 12/12) of the figure-eight curve and keeps whichever is
                // closest to the target's centre; that point also becomes the hit position.
                var progress = squaredDistance > .0001f ? Mathf.Clamp01(Vector3.Dot(center - start, axis) / squaredDistance) : 0f;
                var point = start + axis * progress;
                var curveDistance = (center - point).sqrMagnitude;
                for (var sample = 1; sample <= 12; sample++)
                {
                    var candidate = ThrownAxeVisual.FigureEightPoint(start, end, offset, sample / 12f, returning);
                    var candidateDistance = (center - candidate).sqrMagnitude;
                    if (candidateDistance < curveDistance) { curveDistance = candidateDistance; point = candidate; }
                }
                // A target counts when its centre lies within 1.35 plus its own radius of that
                // point, compared squared; for radius 0.5 the limit is 1.85, a squared distance of
                // 3.4225.
                var tolerance = 1.35f + target.GetRadius();
                // _hitTargets is cleared per segment, so the same character can be hit once
                // outward and once on the return.
                if (curveDistance > tolerance * tolerance || !_hitTargets.Add(target.GetInstanceID())) continue;
                // Bleed strength comes from the modified physical damage scaled by
                // SaintChoiceEffects.AxeBleed(), carried in m_skillLevel alongside the rending
                // status effect hash.
                var hit = new HitData { m_damage = damage.Clone(), m_point = point, m_dir = add, m_skill = Skills.SkillType.Axes,
                    m_pushForce = AxeBoomerangRules.Knockback, m_staggerMultiplier = AxeBoomerangRules.Stagger,
                    m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash,
                    m_skillLevel = AxeArtRules.BleedLevel(damage.GetTotalPhysicalDamage()) * SaintChoiceEffects.AxeBleed() };
                hit.SetAttacker(player);
                WeaponTalents.Hit(target, hit);
                target.Damage(hit);
                // Remaining targets are skipped if the player is no longer valid after a hit; the
                // finally block still clears the buffer and hit set.
                if (!CanContinue(player)) return;
            }
            }
            finally { ClearColliders(count); _hitTargets.Clear(); }
        }

        /// <summary>
        /// Picks the qualifying hostile whose centre is nearest the outward endpoint and hits it
        /// once at 70% of the segment multiplier, with no path test. Only one HitData is built, so
        /// the damage is not cloned.
        /// </summary>
        static void Bounce(Player player, ItemDrop.ItemData weapon, int rank, Vector3 from)
        {
            Character target = null;
            var best = 36f; // target must be within 6m of the throw's end point.
            var all = SwordQuery.All;
            for (var index = 0; index < all.Count; index++)
            {
                var candidate = all[index];
                if (!IsHostile(player, candidate)) continue;
                var distance = (candidate.GetCenterPoint() - from).sqrMagnitude;
                if (distance < best) { best = distance; target = candidate; }
            }
            if (target == null) return;
            var damage = weapon.GetDamage();
            damage.Modify(AxeBoomerangRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Axes)) * .7f);
            var point = target.GetCenterPoint(); var dir = point - from;
            var hit = new HitData { m_damage = damage, m_point = point, m_dir = dir.sqrMagnitude > .0001f ? dir.normalized : player.transform.forward,
                m_skill = Skills.SkillType.Axes, m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash,
                m_pushForce = AxeBoomerangRules.Knockback, m_staggerMultiplier = AxeBoomerangRules.Stagger }; hit.SetAttacker(player);
            // The visual is played as a returning flight from the endpoint to the bounce target.
            MTSwordPlugin.Current?.AxeBoomerangVisual?.PlayNetworked(from, point, true);
            WeaponTalents.Hit(target, hit);
            target.Damage(hit);
        }

        /// <summary>
        /// Returns where the outward leg ends, no farther than maxRange from start. A hostile close
        /// to the look ray is preferred: the throw heads toward it and stops at the first obstacle
        /// or at full range, even beyond the target. Without one, the look ray is cast from the
        /// eye, and its hit point is lifted onto floors or pulled back from walls, then turned into
        /// a direction from the throw origin.
        /// </summary>
        static Vector3 AimEndpoint(Player player, Vector3 start, float maxRange)
        {
            var aim = player.GetLookDir(); if (aim.sqrMagnitude < .001f) aim = player.transform.forward; else aim.Normalize();
            var lookOrigin = player.GetEyePoint();
            // bestOffset is a squared perpendicular distance: 0.8 × 0.8 × 4 = 2.56, so candidates
            // must lie within 1.6 units of the look ray.
            Character target = null; var bestOffset = .8f * .8f * 4f;
            var all = SwordQuery.All;
            for (var index = 0; index < all.Count; index++)
            {
                var candidate = all[index];
                if (!IsHostile(player, candidate)) continue;
                var relative = candidate.GetCenterPoint() - lookOrigin;
                var along = Vector3.Dot(relative, aim);
                // Only characters between 0.5 units and maxRange + 2 ahead along the look
                // direction qualify.
                if (along <= .5f || along > maxRange + 2f) continue;
                var offset = (relative - aim * along).sqrMagnitude;
                if (offset < bestOffset) { bestOffset = offset; target = candidate; }
            }
            if (target != null)
            {
                var toTarget = target.GetCenterPoint() - start;
                if (toTarget.sqrMagnitude > .01f)
                {
                    var direction = toTarget.normalized;
                    // On an obstruction the endpoint sits 0.25 units back along the throw
                    // direction and is raised by up to 0.45 units on upward-facing surfaces.
                    return Physics.Raycast(start, direction, out RaycastHit obstruction, maxRange,
                        WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore)
                        ? obstruction.point + Vector3.up * Mathf.Max(0f, .45f * obstruction.normal.y) - direction * .25f
                        : start + direction * maxRange;
                }
            }
            if (Physics.Raycast(lookOrigin, aim, out RaycastHit blocked, maxRange + 3f,
                WeaponArtExecution.Obstacles, QueryTriggerInteraction.Ignore))
            {
                // Surfaces with normal.y above 0.35 count as ground and raise the point 0.65
                // units; steeper ones pull it 0.3 units back along the aim. The result is measured
                // from start, not from the eye.
                var converted = blocked.point + (blocked.normal.y > .35f ? Vector3.up * .65f : -aim * .3f) - start;
                // Example: a wall 8 units away with maxRange 14 yields an endpoint about 8 units
                // out; a converted vector shorter than 0.5 units falls through to the full-range
                // default.
                if (converted.sqrMagnitude > .25f) return start + converted.normalized * Mathf.Min(maxRange, converted.magnitude);
            }
            return start + aim * maxRange;
        }

        /// <summary>
        /// Matches the first checks in Availability but omits the stagger and in-flight count
        /// checks; Execute tests staggering separately.
        /// </summary>
        static bool CanContinue(Player player)
        {
            return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting();
        }

        /// <summary>
        /// Excludes the thrower, dead characters, every player and tamed creatures before the enemy
        /// test.
        /// </summary>
        static bool IsHostile(Player player, Character target)
        {
            return target != null && target != player && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && BaseAI.IsEnemy(player, target);
        }

        /// <summary>
        /// The count is clamped so a count beyond the buffer size cannot index past it.
        /// </summary>
        void ClearColliders(int count)
        {
            var limit = Mathf.Min(count, _colliders.Length);
            for (var index = 0; index < limit; index++) _colliders[index] = null;
        }

        /// <summary>
        /// Repeated calls do nothing. It stops in-flight coroutines newest first, using the host
        /// saved by the last successful start, then releases buffered colliders.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            while (_executions.Count > 0)
            {
                var execution = _executions[_executions.Count - 1];
                _executions.RemoveAt(_executions.Count - 1);
                if (execution.Routine != null && _host != null) _host.StopCoroutine(execution.Routine);
            }
            ClearColliders(_colliders.Length); _hitTargets.Clear();
        }
    }
}
