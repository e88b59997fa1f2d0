/*
 * Runs a prepared bow ability: after paying stamina and starting the cooldown, the local player's
 * next bow shot triggers a timed rain of damage where its arc lands. While the ability is prepared
 * and the bow is drawn, UpdateAimPreview (called each frame by BowRainVisual) samples the arc
 * every 0.1 seconds and shows it with an impact ring. OnProjectileSetup consumes the preparation,
 * finds the landing point and freezes the damage. It then starts a coroutine on the plugin host
 * that waits out the flight time, broadcasts the visual and applies six damage pulses. Every pulse
 * reuses the same collider buffer and target set and clears them afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow
{
    internal sealed class BowRainRuntime : IDisposable
    {
        internal const string ActionId = "bow_rain";
        /// <summary>
        /// Written into m_statusEffectHash of every rain hit so that other code can recognise these
        /// hits.
        /// </summary>
        internal static readonly int HitMarker = StringExtensionMethods.GetStableHashCode("MT.Sword.BowRain");

        private const int ColliderCapacity = 128;
        /// <summary>
        /// Widens the overlap query so characters whose bodies reach into the pulse are still
        /// gathered; the exact inside test runs per target.
        /// </summary>
        private const float BroadPhaseRadius = 8f;
        /// <summary>
        /// With 101 points the sampled arc covers 100 × 0.06 = 6 seconds, which matches
        /// MaximumFlightTime.
        /// </summary>
        private const float TrajectoryStep = 0.06f;
        private const float MaximumFlightTime = 6f;
        private const float MaximumRainDelay = 3f;
        private const float ShotOriginHeight = 1.5f;
        private const float PreviewRefreshSeconds = 0.1f;
        private const int PreviewPointCapacity = 101;
        private static readonly int CharacterMask = LayerMask.GetMask("character", "character_net");
        private static readonly int ObstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// Six pulses spaced 4/6 s apart span four seconds, the duration sent with the visual
        /// broadcast.
        /// </summary>
        private static readonly WaitForSeconds PulseDelay = new WaitForSeconds(4f / 6f);
        /// <summary>
        /// Shared by every instance; ids must stay positive because receivers reject ids of zero or
        /// below.
        /// </summary>
        private static long _nextExecutionId;

        private readonly SwordPlayerSession _session;
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        private readonly HashSet<int> _hitTargets = new HashSet<int>();
        private readonly Vector3[] _previewPoints = new Vector3[PreviewPointCapacity];
        private Coroutine _execution;
        private MTSwordPlugin _host;
        private double _availableAt;
        private double _nextPreviewAt;
        private bool _prepared;
        private bool _previewVisible;
        private GameObject _previewAmmoPrefab;
        private float _previewGravity = 5f;
        private bool _disposed;

        internal BowRainRuntime(SwordPlayerSession session) { _session = session; }
        internal bool IsPrepared => _prepared;
        internal double CooldownTotal => WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Bows, BowRainRules.Cooldown(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows)));
        /// <summary>
        /// The subtraction is done in double before the cast, and the result is zero once the clock
        /// passes _availableAt.
        /// </summary>
        internal float CooldownRemaining => Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble));

        internal BowRainAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                // A running rain blocks a new preparation even after the cooldown has ended.
                if (_disposed || _execution != null || !CanUseBow(player)) return BowRainAvailability.InvalidState;
                return BowRainRules.Evaluate(_session.WeaponMastery.Rank(WeaponMasteryKind.Bows), WeaponTalents.Available(player), Time.timeAsDouble, _availableAt, _prepared);
            }
        }

        internal bool TryPrepare(out BowRainAvailability result)
        {
            result = Availability;
            if (_disposed || result != BowRainAvailability.Ready) return false;
            Player player = _session.Player;
            // Stamina, cooldown and mastery training are all charged at preparation, so
            // CancelPreparation does not give any of them back.
            player.UseStamina(WeaponTalents.Cost(player, 25f));
            _availableAt = Time.timeAsDouble + CooldownTotal;
            _session.TrainWeapon(WeaponMasteryKind.Bows, 2);
            _prepared = true;
            _session.RefreshPreparationVisual();
            return true;
        }

        internal void CancelPreparation()
        {
            _prepared = false;
            _session.RefreshPreparationVisual();
            HideAimPreview();
        }

        internal void UpdateAimPreview()
        {
            Player player = _session.Player;
            // Any failed condition hides the preview at once rather than waiting for the next
            // refresh slot.
            if (_disposed || !_prepared || !CanUseBow(player) || !player.IsDrawingBow())
            {
                HideAimPreview();
                return;
            }
            double now = Time.timeAsDouble;
            // Limits the arc sampling and its raycasts to one run per 0.1 seconds.
            if (now < _nextPreviewAt) return;
            _nextPreviewAt = now + PreviewRefreshSeconds;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            ItemDrop.ItemData ammo = ReadAmmo(player);
            GameCamera camera = GameCamera.instance;
            if ((weapon?.m_shared?.m_attack) == null || camera == null) { HideAimPreview(); return; }
            Vector3 origin = player.transform.position + Vector3.up * ShotOriginHeight;
            Transform camTransform = camera.transform;
            // Aims at whatever the camera's centre ray hits within 250 units, or at the point 250
            // units ahead if nothing is hit, so the chest-height arc converges on the crosshair.
            Vector3 target = Physics.Raycast(camTransform.position, camTransform.forward, out RaycastHit sight, 250f, ObstacleMask, QueryTriggerInteraction.Ignore) ? sight.point : camTransform.position + camTransform.forward * 250f;
            Vector3 direction = target - origin;
            // A target within 0.1 units of the origin gives no usable direction.
            if (direction.sqrMagnitude <= 0.01f) { HideAimPreview(); return; }
            direction.Normalize();
            // Projectile speed scales between the minimum and maximum with the drawn fraction.
            float tension = Mathf.Clamp01(player.GetAttackDrawPercentage());
            // Falls back to 2 for the minimum and 60 for the maximum; at half draw with those
            // values the speed is 2 + 0.5 × 58 = 31.
            float baseSpeed = ReadAttackSpeed(weapon, true, 2f);
            float maximumSpeed = ReadMaximumSpeed(weapon);
            float projectileSpeed = Mathf.Lerp(baseSpeed, maximumSpeed, tension);
            // Cached per ammo prefab so a GetComponent lookup runs only when the ammo changes.
            float gravity = ReadPreviewGravity(ammo);
            Vector3 velocity = direction * projectileSpeed;
            int pointCount = BuildTrajectory(origin, velocity, gravity, _previewPoints);
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
            MTSwordPlugin.Current?.BowRainVisual?.ShowAimPreview(_previewPoints, pointCount, BowRainRules.Radius(rank), ElementKind(ammo));
            _previewVisible = true;
        }

        private void HideAimPreview()
        {
            // Skips the visual call when the preview is already hidden, since this runs on every
            // failed frame.
            if (!_previewVisible) return;
            _previewVisible = false;
            MTSwordPlugin.Current?.BowRainVisual?.HideAimPreview();
        }

        internal void OnProjectileSetup(Projectile projectile, Character owner, Vector3 velocity, HitData projectileHit, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo)
        {
            Player player = _session.Player;
            // Only the local player's own bow projectiles consume the preparation; if any check
            // fails, the ability stays armed for the next shot.
            if (_disposed || !_prepared || projectile == null || player == null || owner != player || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || weapon?.m_shared?.m_skillType != Skills.SkillType.Bows) return;
            // Cleared before the host check, so a missing host still consumes the preparation
            // without starting a rain.
            _prepared = false;
            _session.RefreshPreparationVisual();
            HideAimPreview();
            _host = MTSwordPlugin.Current;
            if (_host == null) return;
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
            // Uses the real projectile position and velocity, not the chest-height estimate used
            // by the preview.
            Vector3 origin = projectile.transform.position;
            float gravity = ReadGravity(ammo);
            FindLanding(origin, velocity, gravity, out Vector3 impact, out float flightTime);
            // Damage is fixed at firing time, so later changes to gear or skill do not affect this
            // rain.
            HitData.DamageTypes damage = BuildDamage(player, weapon, ammo, velocity, rank);
            int elementKind = ElementKind(ammo);
            long executionId = NextExecutionId();
            // A landing found at sample 20 gives a delay of 1.2 s; finding no landing gives 6 s,
            // which is capped to 3.
            _execution = _host.StartCoroutine(Execute(player, impact, damage, rank, elementKind, Mathf.Min(MaximumRainDelay, flightTime), executionId));
        }

        private IEnumerator Execute(Player player, Vector3 impact, HitData.DamageTypes damage, int rank, int elementKind, float delay, long executionId)
        {
            try
            {
                if (delay > 0f) yield return new WaitForSeconds(delay);
                // Checked again after the wait, because the player may have died or teleported
                // during the flight.
                if (!CanContinue(player)) yield break;

                float radius = BowRainRules.Radius(rank);
                BowRainVfxRpc.Broadcast(impact, radius, BowRainRules.ArrowCount(rank), 4f, elementKind, executionId);
                // Cloned so that the scaled pulse copy leaves the caller's totals untouched; a 600
                // total becomes 100 per pulse.
                HitData.DamageTypes pulseDamage = damage.Clone();
                // Split the existing rank total across six ticks without changing its ownership or scaling.
                pulseDamage.Modify(1f / 6f);
                // Each pulse waits before it strikes, so the first damage lands about 0.67 s after
                // the visual starts and the last at 4 s.
                for (int pulse = 0; pulse < 6; pulse++)
                {
                    yield return PulseDelay;
                    if (!CanContinue(player)) yield break;
                    ApplyPulse(player, pulseDamage, impact, radius);
                }
            }
            finally { _execution = null; }
        }

        private void ApplyPulse(Player player, HitData.DamageTypes damage, Vector3 impact, float radius)
        {
            // A full buffer means more characters may be present than it can hold, so the pulse is
            // skipped rather than damaging only part of them.
            int count = Physics.OverlapSphereNonAlloc(impact, radius + BroadPhaseRadius, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            if (count >= _colliders.Length) { ClearColliders(count); return; }
            _hitTargets.Clear();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    Collider collider = _colliders[i];
                    // Each slot is nulled as it is read so that the shared buffer keeps no
                    // references between pulses.
                    _colliders[i] = null;
                    Character character = collider != null ? collider.GetComponentInParent<Character>() : null;
                    // One character can own several colliders; the instance-id set lets each
                    // character take at most one hit per pulse.
                    if (!IsHostile(player, character) || !_hitTargets.Add(character.GetInstanceID())) continue;
                    Vector3 point = character.GetCenterPoint();
                    Vector3 offset = point - impact;
                    // Passes the horizontal distance squared and the height offset separately;
                    // solid geometry between the impact point and the target's centre blocks the
                    // hit.
                    if (!BowRainRules.IsInsidePulse(offset.x * offset.x + offset.z * offset.z, offset.y, radius, character.GetRadius()) || Physics.Linecast(impact, point, ObstacleMask, QueryTriggerInteraction.Ignore)) continue;
                    var hit = new HitData
                    {
                        m_damage = damage.Clone(),
                        m_point = point,
                        m_dir = Vector3.down,
                        m_skill = Skills.SkillType.Bows,
                        m_ranged = true,
                        m_pushForce = 8f,
                        m_staggerMultiplier = 1.6f,
                        m_statusEffectHash = HitMarker
                    };
                    hit.SetAttacker(player);
                    WeaponTalents.Hit(character, hit, false);
                    character.Damage(hit);
                    // Stops mid-pulse if the player can no longer continue after a hit; the
                    // finally block still clears the buffer and the set.
                    if (!CanContinue(player)) return;
                }
            }
            finally { ClearColliders(count); _hitTargets.Clear(); }
        }

        private static HitData.DamageTypes BuildDamage(Player player, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, Vector3 velocity, int rank)
        {
            // Weapon plus ammo damage is scaled by bow skill, then by 3.2 × rank multiplier ×
            // tension multiplier; with both multipliers at 1, a 50 total becomes 160, or about
            // 26.7 per pulse.
            HitData.DamageTypes damage = weapon.GetDamage();
            AddAmmoDamage(ref damage, ammo);
            damage.Modify(BowShotRules.SkillScale(player.GetSkillFactor(Skills.SkillType.Bows)));
            damage.Modify(3.2f * BowRainRules.RankMultiplier(rank) * BowRainRules.TensionMultiplier(velocity.magnitude, ReadMaximumSpeed(weapon)));
            return damage;
        }

        /// <summary>
        /// Uses the same sampling as BuildTrajectory but stores no points and reports the time of
        /// the first obstacle hit.
        /// </summary>
        private static void FindLanding(Vector3 origin, Vector3 velocity, float gravity, out Vector3 impact, out float flightTime)
        {
            Vector3 previous = origin;
            for (int index = 1; index < PreviewPointCapacity; index++)
            {
                float time = index * TrajectoryStep;
                // Constant-gravity motion: with gravity 5 the arc has dropped 2.5 units below its
                // straight-line path after one second.
                Vector3 point = origin + velocity * time + Vector3.down * (0.5f * gravity * time * time);
                Vector3 segment = point - previous;
                // Raycasting between consecutive samples catches geometry that lies between sample
                // points; segments shorter than 0.01 units are skipped.
                if (segment.sqrMagnitude > 0.0001f && Physics.Raycast(previous, segment.normalized, out RaycastHit hit, segment.magnitude, ObstacleMask, QueryTriggerInteraction.Ignore))
                {
                    impact = hit.point;
                    flightTime = time;
                    return;
                }
                previous = point;
            }
            // Nothing was hit within six seconds, so the last sample becomes the impact point.
            impact = previous;
            flightTime = MaximumFlightTime;
        }

        private float ReadPreviewGravity(ItemDrop.ItemData ammo)
        {
            GameObject prefab = ammo?.m_shared?.m_attack?.m_attackProjectile;
            if (prefab != _previewAmmoPrefab)
            {
                _previewAmmoPrefab = prefab;
                _previewGravity = ReadGravity(ammo);
            }
            // Ammo without a projectile prefab uses the default gravity of 5, the same value
            // ReadGravity returns for it.
            return prefab == null ? 5f : _previewGravity;
        }

        private static float ReadGravity(ItemDrop.ItemData ammo)
        {
            GameObject prefab = ammo?.m_shared?.m_attack?.m_attackProjectile;
            var projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            float value = projectile != null ? projectile.m_gravity : 5f;
            // NaN, infinite or negative gravity falls back to 5.
            return float.IsNaN(value) || float.IsInfinity(value) || value < 0f ? 5f : value;
        }

        private static float ReadMaximumSpeed(ItemDrop.ItemData weapon)
        {
            return ReadAttackSpeed(weapon, false, 60f);
        }

        private static float ReadAttackSpeed(ItemDrop.ItemData weapon, bool minimum, float fallback)
        {
            Attack attack = weapon?.m_shared?.m_attack;
            if (attack == null) return fallback;
            float value = minimum ? attack.m_projectileVelMin : attack.m_projectileVel;
            // Values at or below 0.01 count as missing and use the fallback.
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0.01f ? fallback : value;
        }

        private static ItemDrop.ItemData ReadAmmo(Player player)
        {
            return player != null ? player.GetAmmoItem() : null;
        }

        private static int BuildTrajectory(Vector3 origin, Vector3 velocity, float gravity, Vector3[] points)
        {
            // The count starts at 1 for the origin; the last stored point is the hit point, or the
            // six-second sample, and the ring is drawn around it.
            int count = 1;
            points[0] = origin;
            Vector3 previous = origin;
            for (int index = 1; index < PreviewPointCapacity; index++)
            {
                float time = index * TrajectoryStep;
                Vector3 point = origin + velocity * time + Vector3.down * (0.5f * gravity * time * time);
                Vector3 segment = point - previous;
                if (segment.sqrMagnitude > 0.0001f && Physics.Raycast(previous, segment.normalized, out RaycastHit hit, segment.magnitude, ObstacleMask, QueryTriggerInteraction.Ignore))
                {
                    points[count++] = hit.point;
                    return count;
                }
                points[count++] = point;
                previous = point;
            }
            return count;
        }

        // Use the dominant elemental channel while preserving the physical ammo VFX fallback.
        private static int ElementKind(ItemDrop.ItemData ammo)
        {
            HitData.DamageTypes damage = ammo?.GetDamage() ?? default;
            // Ties resolve in the order fire, frost, poison, lightning, spirit; fire 10 and frost
            // 10 gives 1.
            float dominant = Mathf.Max(damage.m_fire, Mathf.Max(damage.m_frost, Mathf.Max(damage.m_poison, Mathf.Max(damage.m_spirit, damage.m_lightning))));
            // Ammo with no elemental damage, or no ammo at all, gives kind 0, the physical tint.
            if (dominant <= 0f) return 0;
            if (dominant == damage.m_fire) return 1;
            if (dominant == damage.m_frost) return 2;
            if (dominant == damage.m_poison) return 3;
            if (dominant == damage.m_lightning) return 4;
            return 5;
        }

        private static void AddAmmoDamage(ref HitData.DamageTypes damage, ItemDrop.ItemData ammo)
        {
            if (ammo == null) return;
            HitData.DamageTypes extra = ammo.GetDamage();
            damage.m_damage += extra.m_damage;
            damage.m_blunt += extra.m_blunt;
            damage.m_slash += extra.m_slash;
            damage.m_pierce += extra.m_pierce;
            damage.m_chop += extra.m_chop;
            damage.m_pickaxe += extra.m_pickaxe;
            damage.m_fire += extra.m_fire;
            damage.m_frost += extra.m_frost;
            damage.m_lightning += extra.m_lightning;
            damage.m_poison += extra.m_poison;
            damage.m_spirit += extra.m_spirit;
        }

        private static long NextExecutionId()
        {
            // If the counter ever passes long.MaxValue and becomes negative, it is reset so the
            // next id is 1 again.
            long id = Interlocked.Increment(ref _nextExecutionId);
            if (id > 0L) return id;
            Interlocked.Exchange(ref _nextExecutionId, 1L);
            return 1L;
        }

        /// <summary>
        /// CanContinue is looser than CanUseBow, so a rain already running survives weapon swaps,
        /// stagger and swimming.
        /// </summary>
        private static bool CanUseBow(Player player) { return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering() && !player.IsSwimming() && player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Bows; }
        private static bool CanContinue(Player player) { return player != null && player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() && !player.IsTeleporting(); }

        private static bool IsHostile(Player player, Character target)
        {
            // Excludes players and tamed creatures even when BaseAI treats them as enemies.
            return target != null && target != player && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && BaseAI.IsEnemy(player, target);
        }

        private void ClearColliders(int count)
        {
            for (int i = Mathf.Min(count, _colliders.Length) - 1; i >= 0; i--) _colliders[i] = null;
        }

        public void Dispose()
        {
            // Repeated calls return here, so disposing twice has no effect.
            if (_disposed) return;
            _disposed = true;
            _prepared = false;
            _session.RefreshPreparationVisual();
            HideAimPreview();
            // The coroutine is stopped only if a host was captured when the rain started.
            if (_execution != null && _host != null) _host.StopCoroutine(_execution);
            _execution = null;
            ClearColliders(_colliders.Length);
            _hitTargets.Clear();
        }
    }
}
