/*
 * Performs a spear vault that launches the player backward and upward and strikes enemies in a
 * cone ahead of the starting point. SpearVaultRules decides readiness and scales range and damage
 * by mastery rank. SpearVaultRuntime checks player state, starts a SpearLeapOperation through the
 * movement service, spends stamina, sets the cooldown and grants experience. It then runs the hit
 * sweep once. One movement token is tracked at a time, and a collider buffer and a target set are
 * reused across sweeps.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Combat;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using UnityEngine;

namespace PRIRONOR.Weapons.Spears
{
    static class SpearVaultRules
    {
        internal const string ActionId = "spear_vault";
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 22f;
        internal const double CooldownSeconds = 0d;
        internal const float BaseRange = 3.5f;
        internal const float HalfAngleDegrees = 60f;
        internal const float BaseDamageMultiplier = .9f;
        internal const float Knockback = 45f;
        internal const float Stagger = 2.5f;
        internal const float BackwardSpeed = 15.2f;
        internal const float UpwardSpeed = 15.2f;
        internal const int MovementPriority = 20;
        internal const int ReleaseExperience = 3;
        /// <summary>
        /// The checks run in a fixed order, so a wrong weapon is reported before bad clock values,
        /// and an unlearned rank before cooldown or stamina. Stamina of exactly 22 counts as Ready.
        /// </summary>
        internal static SpearVaultAvailability Evaluate(bool spearEquipped, int rank, float stamina, double now, double availableAt)
        {
            if (!spearEquipped) return SpearVaultAvailability.WrongWeapon;
            if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) || now < 0d || availableAt < 0d || rank < 0) return SpearVaultAvailability.InvalidState;
            if (rank < RequiredRank) return SpearVaultAvailability.NotLearned;
            if (now < availableAt) return SpearVaultAvailability.Cooldown;
            return !(stamina < StaminaCost) ? SpearVaultAvailability.Ready : SpearVaultAvailability.InsufficientStamina;
        }
        internal static int ExcessRank(int rank) { return SpearArtRules.ExcessRank(rank, RequiredRank); }
        internal static float Range(int rank) { return SpearArtRules.Reach(BaseRange, rank, RequiredRank); }
        internal static float DamageMultiplier(int rank, float skillFactor) { return SpearArtRules.Damage(BaseDamageMultiplier, rank, RequiredRank, skillFactor); }
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    sealed class SpearVaultRuntime : IDisposable
    {
        const int ColliderCapacity = 128;
        static readonly int CharacterMask = UnityEngine.LayerMask.GetMask("character", "character_net");
        static readonly int ObstacleMask = UnityEngine.LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        readonly SwordPlayerSession _session;
        readonly IMovementService _movement;
        readonly UnityEngine.Collider[] _colliders = new UnityEngine.Collider[ColliderCapacity];
        /// <summary>
        /// Instance ids of characters already struck in the current sweep, so a character with
        /// several colliders is hit only once.
        /// </summary>
        readonly HashSet<int> _hitTargets = new HashSet<int>();
        /// <summary>
        /// Absolute time at which the vault may be used again; it is zero until the first use.
        /// </summary>
        double _availableAt;
        IMovementToken _token;
        bool _disposed;
        internal SpearVaultRuntime(SwordPlayerSession session, IMovementService movement) { _session = session; _movement = movement; }
        internal float CooldownRemaining { get { return Mathf.Max(0f, (float)(_availableAt - UnityEngine.Time.timeAsDouble)); } }
        internal SpearVaultAvailability Availability { get {
            Player player = _session.Player;
            // Besides the player's ownership and state, this requires standing on the ground and
            // no vault already in progress.
            if (_disposed || _movement == null || _token != null || player == null || player != Player.m_localPlayer || !player.IsOwner() || player.IsDead() || player.IsTeleporting() || player.IsStaggering() || !player.IsOnGround()) return SpearVaultAvailability.InvalidState;
            // The talent-reported stamina is compared here with the base cost; TryExecute later
            // checks the talent-adjusted cost.
            return SpearVaultRules.Evaluate(player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Spears, _session.WeaponMastery.Rank(WeaponMasteryKind.Spears), WeaponTalents.Available(player), UnityEngine.Time.timeAsDouble, _availableAt);
        } }
        internal bool TryExecute(out SpearVaultAvailability result)
        {
            result = Availability;
            if (result != SpearVaultAvailability.Ready) return false;
            Player player = _session.Player;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            // Forward is flattened so the leap and the cone stay horizontal. When facing nearly
            // straight up or down, world forward is used instead.
            if (forward.sqrMagnitude < .001f) forward = Vector3.forward; else forward.Normalize();
            // Equal backward and upward speeds of 15.2 launch at 45 degrees away from the facing,
            // with fall suppression on and the dragon pose off.
            SpearLeapOperation operation = new SpearLeapOperation(player, weapon, -forward * SpearVaultRules.BackwardSpeed + Vector3.up * SpearVaultRules.UpwardSpeed, true, false, Complete);
            IMovementToken token = null;
            // Validity is checked again after TryStart. Any failure disposes whatever token came
            // back and reports InvalidState.
            if (!operation.Valid || !_movement.TryStart(new MovementRequest(operation, SpearVaultRules.MovementPriority), out token) || token == null || !token.IsActive)
            {
                token?.Dispose();
                result = SpearVaultAvailability.InvalidState;
                return false;
            }
            if (!operation.Valid)
            {
                token.Dispose();
                result = SpearVaultAvailability.InvalidState;
                return false;
            }
            float cost = WeaponTalents.Cost(player, SpearVaultRules.StaminaCost);
            // Stamina is paid only after movement has started; if the adjusted cost cannot be met,
            // the started leap is cancelled through its token.
            if (!player.HaveStamina(cost))
            {
                token.Dispose();
                result = SpearVaultAvailability.InsufficientStamina;
                return false;
            }
            // The token is also stored on the operation so Complete can tell whether the stopping
            // leap is the one still tracked.
            operation.Token = token;
            _token = token;
            player.UseStamina(cost);
            // The base cooldown is 0 seconds, so the delay added here is whatever
            // WeaponTalents.Cooldown returns for it.
            _availableAt = UnityEngine.Time.timeAsDouble + WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Spears, SpearVaultRules.CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Spears, SpearVaultRules.ReleaseExperience);
            // Rank is read after training, so a rank gained from this use already affects the
            // range and damage.
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Spears);
            float range = SpearVaultRules.Range(rank);
            WeaponArtVfxRpc.Send(WeaponArtVfxRpc.Shape.Vault, origin + Vector3.up * 1.1f, forward, range);
            // The sweep uses the starting position and facing, not where the leap carries the
            // player.
            Hit(player, weapon, rank, origin, forward, range);
            return true;
        }
        /// <summary>
        /// Clears the tracked token only when the stopping operation owns it, so a stale leap
        /// finishing late cannot drop a newer one.
        /// </summary>
        void Complete(SpearLeapOperation operation, MovementStopReason reason) { if (ReferenceEquals(_token, operation.Token)) _token = null; }
        internal void Cancel() { _token?.Dispose(); _token = null; }
        public void Dispose() { if (_disposed) return; _disposed = true; Cancel(); Clear(_colliders.Length); _hitTargets.Clear(); }
        void Hit(Player player, ItemDrop.ItemData weapon, int rank, Vector3 origin, Vector3 forward, float range)
        {
            // The sphere sits 0.9 above the feet, and its radius of range plus 1.5 still returns
            // colliders near the edge. The exact range is enforced per target below.
            int found = UnityEngine.Physics.OverlapSphereNonAlloc(origin + Vector3.up * .9f, range + 1.5f, _colliders, CharacterMask, UnityEngine.QueryTriggerInteraction.Ignore);
            // A full buffer may mean results were cut off, so the sweep is abandoned and nobody is
            // hit.
            if (found >= _colliders.Length) { Clear(found); return; }
            HitData.DamageTypes source = weapon.GetDamage();
            // Weapon damage is scaled once and then cloned per target, so changes made to one hit
            // do not carry into another.
            source.Modify(SpearVaultRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Spears)));
            _hitTargets.Clear();
            // A half angle of 60 degrees gives a threshold of 0.5, which makes a 120 degree cone.
            float threshold = Mathf.Cos(SpearVaultRules.HalfAngleDegrees * Mathf.Deg2Rad);
            for (int index = 0; index < found; index++)
            {
                UnityEngine.Collider hit = _colliders[index];
                if (hit == null) continue;
                Character target = hit.GetComponentInParent<Character>();
                if (target == null || target == player || target.IsDead() || target.IsTamed() || !BaseAI.IsEnemy(player, target)) continue;
                int id = target.GetInstanceID();
                if (!_hitTargets.Add(id)) continue;
                Vector3 center = target.GetCenterPoint();
                Vector3 flat = center - origin;
                if (Mathf.Abs(flat.y) > 2.5f) continue;
                flat.y = 0f;
                float squaredDistance = flat.sqrMagnitude;
                // With range 4, a target 3 away at 50 degrees passes because cos 50 ≈ 0.64, while
                // one at 70 degrees fails. A target almost on the origin skips the angle test.
                if (squaredDistance > range * range || squaredDistance > .001f && Vector3.Dot(forward, flat.normalized) < threshold) continue;
                if (UnityEngine.Physics.Linecast(origin + Vector3.up * .9f, center, ObstacleMask, UnityEngine.QueryTriggerInteraction.Ignore)) continue;
                HitData hit_ = new HitData();
                hit_.m_point = center;
                hit_.m_dir = forward;
                hit_.m_attacker = player.GetZDOID();
                hit_.m_damage = source.Clone();
                hit_.m_pushForce = SpearVaultRules.Knockback;
                hit_.m_staggerMultiplier = SpearVaultRules.Stagger;
                WeaponTalents.Hit(target, hit_, false);
                target.Damage(hit_);
                // Player state is rechecked after each hit, and the sweep stops once the runtime
                // is disposed, the player is dead, teleporting or staggered, or the weapon has
                // changed.
                if (_disposed || player.IsDead() || player.IsTeleporting() || player.IsStaggering() || player.GetCurrentWeapon() != weapon) break;
            }
            // Used entries are nulled so the buffer keeps no collider references between sweeps.
            Clear(found);
        }
        void Clear(int count) { for (int index = 0; index < count; index++) _colliders[index] = null; }
    }
}
