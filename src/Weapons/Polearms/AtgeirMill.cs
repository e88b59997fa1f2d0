/*
 * Implements the mill spin, a circular pulse around the local polearm wielder that removes nearby
 * projectiles and damages enemies in range. AtgeirMillRules holds the pure availability checks and
 * rank scaling. AtgeirMillRuntime validates the player, spends stamina, sets the cooldown, trains
 * mastery and runs one pulse for each successful TryExecute. The collider buffer and hit-id set
 * are shared and cleared after every pulse. Once the runtime is disposed, every later availability
 * check and execution is refused.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirMillRules
    {
        internal const string ActionId = "atgeir_mill";
        internal const int RequiredRank = 3;
        internal const float StaminaCost = 24.0f;
        internal const double CooldownSeconds = 0.0d;
        internal const float DurationSeconds = 2.4f;
        /// <summary>
        /// The pulse index from the session is wrapped by this count. For example, index 8 becomes
        /// pulse 2.
        /// </summary>
        internal const int PulseCount = 6;
        internal const float BaseRange = 3.2f;
        internal const float BaseDamageMultiplier = 0.30f;
        internal const float Knockback = 35.0f;
        internal const float Stagger = 1.0f;

        /// <summary>
        /// Same ordering as the gale checks: weapon, malformed numbers, rank, cooldown, then
        /// stamina.
        /// </summary>
        internal static AtgeirMillAvailability Evaluate(
            bool polearmEquipped,
            int rank,
            float stamina,
            double now,
            double availableAt)
        {
            if (!polearmEquipped) return AtgeirMillAvailability.WrongWeapon;
            if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) || now < 0.0d ||
                availableAt < 0.0d || rank < 0)
                return AtgeirMillAvailability.InvalidState;
            if (rank < RequiredRank) return AtgeirMillAvailability.NotLearned;
            if (now < availableAt) return AtgeirMillAvailability.Cooldown;
            return stamina >= StaminaCost
                ? AtgeirMillAvailability.Ready
                : AtgeirMillAvailability.InsufficientStamina;
        }

        internal static int ExcessRank(int rank)
        {
            return AtgeirArtRules.ExcessRank(rank, RequiredRank);
        }

        internal static float Range(int rank)
        {
            return AtgeirArtRules.Reach(BaseRange, rank, RequiredRank);
        }

        internal static float DamageMultiplier(int rank, float skillFactor)
        {
            return AtgeirArtRules.Damage(BaseDamageMultiplier, rank, RequiredRank, skillFactor);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }

    internal sealed class AtgeirMillRuntime : System.IDisposable
    {
        /// <summary>
        /// An overlap that fills all 128 slots deals no damage for that pulse.
        /// </summary>
        private const int ColliderCapacity = 128;
        private static readonly int CharacterMask = LayerMask.GetMask(
            "character",
            "character_net");
        private static readonly int ObstacleMask = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "terrain",
            "vehicle");

        private readonly SwordPlayerSession _session;
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        private readonly HashSet<int> _hitTargets = new HashSet<int>();
        private double _availableAt;
        private bool _disposed;

        internal AtgeirMillRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        internal float CooldownRemaining => Mathf.Max(0, (float)(_availableAt - Time.timeAsDouble));

        internal AtgeirMillAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                // A disposed runtime reports InvalidState before any other check.
                if (_disposed || player == null || player != Player.m_localPlayer || !player.IsOwner() ||
                    player.IsDead() || player.IsTeleporting() || player.IsStaggering())
                    return AtgeirMillAvailability.InvalidState;
                return AtgeirMillRules.Evaluate(
                    player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Polearms,
                    _session.WeaponMastery.Rank(WeaponMasteryKind.Polearms),
                    WeaponTalents.Available(player),
                    Time.timeAsDouble,
                    _availableAt);
            }
        }

        internal bool TryExecute(out AtgeirMillAvailability result)
        {
            result = Availability;
            // Disposal is also checked here directly, alongside the Ready result.
            if (_disposed || result != AtgeirMillAvailability.Ready) return false;
            Player player = _session.Player;
            player.UseStamina(WeaponTalents.Cost(player, AtgeirMillRules.StaminaCost));
            _availableAt =
                Time.timeAsDouble +
                WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Polearms, AtgeirMillRules.CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Polearms, 3);
            // Asks the session for the next pulse index of this action and wraps it into 0..5.
            int pulse = _session.PreparedWeaponAttacks.PulseIndex(AtgeirMillRules.ActionId) % AtgeirMillRules.PulseCount;
            Execute(player, player.GetCurrentWeapon(), pulse);
            return true;
        }

        private void Execute(Player player, ItemDrop.ItemData committedWeapon, int pulse)
        {
            // The weapon captured at commit must still be the equipped polearm before the pulse
            // runs.
            if (!CanContinue(player, committedWeapon)) return;
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Polearms);
            // For example, base 3.2 with 5 excess ranks gives 4.16 before talent reach.
            float range = WeaponTalents.Reach(player, Skills.SkillType.Polearms, AtgeirMillRules.Range(rank));
            Vector3 center = player.transform.position;
            // Projectiles within the same radius, around a point one unit above the feet, are
            // removed before any damage is dealt.
            DeflectProjectiles(center + Vector3.up * 1.0f, range);
            PRIRONOR.Weapons.WeaponArts.WeaponArtVfxRpc.Send(
                PRIRONOR.Weapons.WeaponArts.WeaponArtVfxRpc.Shape.MillSpin,
                center + Vector3.up * 1.1f,
                player.transform.forward,
                range);
            PulseHit(player, committedWeapon, rank, center, range);
        }

        private void DeflectProjectiles(Vector3 center, float radius)
        {
            Player player = _session?.Player;
            if (player == null) return;
            PRIRONOR.Weapons.Techniques.Runtime.SwordTechniqueVfx.DestroyProjectilesInRadius(
                player,
                center,
                radius,
                new Color(1.0f, 0.9f, 0.6f));
        }

        private void PulseHit(Player player, ItemDrop.ItemData weapon, int rank, Vector3 center, float range)
        {
            // The query sphere is one unit larger than the range, so characters whose colliders
            // only reach in are still found. The exact test below uses each target's center point.
            int count = Physics.OverlapSphereNonAlloc(
                center + Vector3.up * 0.9f,
                range + 1.0f,
                _colliders,
                CharacterMask,
                QueryTriggerInteraction.Ignore);
            // A full buffer may be missing characters, so the pulse is dropped after clearing.
            if (count >= _colliders.Length)
            {
                Clear(count);
                return;
            }
            HitData.DamageTypes damage = weapon.GetDamage();
            damage.Modify(AtgeirMillRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Polearms)));
            _hitTargets.Clear();
            try
            {
                for (int index = 0; index < count; index++)
                {
                    Collider collider = _colliders[index];
                    // Each slot is nulled as it is read, so the buffer does not keep collider
                    // references between pulses.
                    _colliders[index] = null;
                    Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
                    if (target == null || target == player || target.IsDead() || target.IsTamed() ||
                        !BaseAI.IsEnemy(player, target) || !_hitTargets.Add(target.GetInstanceID())) continue;
                    Vector3 point = target.GetCenterPoint();
                    Vector3 offset = point - center;
                    Vector3 flat = new Vector3(offset.x, 0, offset.z);
                    // A target counts when its center is within the horizontal range, within 2.5
                    // units vertically, and has a clear line from chest height. For example, at
                    // range 3.2 a target 3.0 away horizontally but 3.0 up is skipped.
                    if (flat.sqrMagnitude > range * range || Mathf.Abs(offset.y) > 2.5f ||
                        Physics.Linecast(
                            center + Vector3.up * 1.1f,
                            point,
                            ObstacleMask,
                            QueryTriggerInteraction.Ignore)) continue;
                    HitData hit = new HitData();
                    hit.m_point = point;
                    // Push is outward on the horizontal plane. A target almost directly above or
                    // below falls back to the player's facing.
                    hit.m_dir = flat.sqrMagnitude > 0.001f ? flat.normalized : player.transform.forward;
                    hit.SetAttacker(player);
                    hit.m_damage = damage.Clone();
                    hit.m_pushForce = AtgeirMillRules.Knockback;
                    hit.m_staggerMultiplier = AtgeirMillRules.Stagger;
                    WeaponTalents.Hit(target, hit, false);
                    target.Damage(hit);
                    AtgeirContactRpc.Contact(player, point, hit.m_dir, 6);
                    // A hit can change the player's state or weapon, so every hit is followed by
                    // the full CanContinue check.
                    if (!CanContinue(player, weapon)) return;
                }
            }
            finally
            {
                Clear(count);
                _hitTargets.Clear();
            }
        }

        private void Clear(int count)
        {
            for (int index = 0; index < count; index++) _colliders[index] = null;
        }

        private bool CanContinue(Player player, ItemDrop.ItemData weapon)
        {
            // Continuing requires an intact runtime and the local, owning, living player, not
            // teleporting or staggering. That player must still hold the same polearm it committed
            // with.
            return !_disposed && player != null && player == Player.m_localPlayer && player.IsOwner() &&
                   !player.IsDead() && !player.IsTeleporting() && !player.IsStaggering() &&
                   player.GetCurrentWeapon() == weapon && weapon != null &&
                   weapon.m_shared?.m_skillType == Skills.SkillType.Polearms;
        }

        internal void Cancel()
        {
            // Clears the whole buffer rather than a counted prefix, because the caller does not
            // know how much was used.
            Clear(_colliders.Length);
            _hitTargets.Clear();
        }

        public void Dispose()
        {
            // Dispose is idempotent; it sets the flag before clearing, so later calls refuse to
            // run.
            if (_disposed) return;
            _disposed = true;
            Cancel();
        }
    }
}
