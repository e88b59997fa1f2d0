/*
 * Implements the gale thrust, an instant line attack for the local player while a polearm is
 * equipped. AtgeirGaleRules holds the pure availability checks and rank scaling. AtgeirGaleRuntime
 * reads the session's player, mastery rank and talent stamina to build availability. TryExecute
 * then spends stamina, sets the cooldown, trains mastery, shortens the line at the first obstacle,
 * sends the visual, and damages enemies along it. The raycast buffer and hit-id set are reused
 * across casts and emptied after each one.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal static class AtgeirGaleRules
    {
        internal const string ActionId = "atgeir_gale";
        internal const int RequiredRank = 2;
        internal const float StaminaCost = 26.0f;
        internal const double CooldownSeconds = 0.0d;
        internal const float BaseRange = 12.0f;
        internal const float LineWidth = 1.2f;
        internal const float BaseDamageMultiplier = 1.2f;
        internal const float Knockback = 20.0f;
        internal const float Stagger = 1.5f;

        /// <summary>
        /// The checks run in a fixed order and the first failure wins: weapon, then malformed
        /// numbers, then rank, cooldown and stamina. For example, a rank-1 player holding a polearm
        /// gets NotLearned even with full stamina.
        /// </summary>
        internal static AtgeirGaleAvailability Evaluate(
            bool polearmEquipped,
            int rank,
            float stamina,
            double now,
            double availableAt)
        {
            if (!polearmEquipped) return AtgeirGaleAvailability.WrongWeapon;
            if (!Finite(now) || !Finite(availableAt) || !Finite(stamina) || now < 0.0d ||
                availableAt < 0.0d || rank < 0)
                return AtgeirGaleAvailability.InvalidState;
            if (rank < RequiredRank) return AtgeirGaleAvailability.NotLearned;
            if (now < availableAt) return AtgeirGaleAvailability.Cooldown;
            return stamina >= StaminaCost
                ? AtgeirGaleAvailability.Ready
                : AtgeirGaleAvailability.InsufficientStamina;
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

    internal sealed class AtgeirGaleRuntime
    {
        /// <summary>
        /// When a sweep fills all 32 slots, the cast deals no damage (see Hit).
        /// </summary>
        private const int RaycastCapacity = 32;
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
        private readonly RaycastHit[] _hits = new RaycastHit[RaycastCapacity];
        private readonly HashSet<int> _hitTargets = new HashSet<int>();
        private double _availableAt;

        internal AtgeirGaleRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Clamped so the value reads zero once the cooldown time has passed.
        /// </summary>
        internal float CooldownRemaining => Mathf.Max(0, (float)(_availableAt - Time.timeAsDouble));

        internal AtgeirGaleAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                // Only the local, owning, living player who is not teleporting or staggering
                // reaches rule evaluation. Anything else reports InvalidState.
                if (player == null || player != Player.m_localPlayer || !player.IsOwner() ||
                    player.IsDead() || player.IsTeleporting() || player.IsStaggering())
                    return AtgeirGaleAvailability.InvalidState;
                return AtgeirGaleRules.Evaluate(
                    player.GetCurrentWeapon()?.m_shared?.m_skillType == Skills.SkillType.Polearms,
                    _session.WeaponMastery.Rank(WeaponMasteryKind.Polearms),
                    WeaponTalents.Available(player),
                    Time.timeAsDouble,
                    _availableAt);
            }
        }

        internal bool TryExecute(out AtgeirGaleAvailability result)
        {
            // TryExecute re-evaluates availability here, so a Ready result guarantees a non-null
            // local player for the steps below.
            result = Availability;
            if (result != AtgeirGaleAvailability.Ready) return false;
            Player player = _session.Player;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // The stamina cost and cooldown pass through the talent modifiers before they are
            // applied.
            player.UseStamina(WeaponTalents.Cost(player, AtgeirGaleRules.StaminaCost));
            _availableAt =
                Time.timeAsDouble +
                WeaponTalents.Cooldown(_session.Player, Skills.SkillType.Polearms, AtgeirGaleRules.CooldownSeconds);
            _session.TrainWeapon(WeaponMasteryKind.Polearms, 3);
            // The rank is read after training, so a rank gained from this cast already scales this
            // cast's range and damage.
            int rank = _session.WeaponMastery.Rank(WeaponMasteryKind.Polearms);
            Vector3 origin = player.transform.position + Vector3.up * 1.1f;
            Vector3 forward = player.transform.forward;
            // Talent reach applies on top of the rank-scaled range. For example, 5 excess ranks
            // turn the base 12 into 15.6 first.
            float range = WeaponTalents.Reach(player, Skills.SkillType.Polearms, AtgeirGaleRules.Range(rank));
            if (Physics.SphereCast(
                origin,
                radius: 0.6f,
                forward,
                hitInfo: out RaycastHit obstacle,
                range,
                ObstacleMask,
                QueryTriggerInteraction.Ignore))
                range = Mathf.Max(0.0f, obstacle.distance - 0.05f);
            PRIRONOR.Weapons.WeaponArts.WeaponArtVfxRpc.Send(
                PRIRONOR.Weapons.WeaponArts.WeaponArtVfxRpc.Shape.GaleThrust,
                origin,
                forward,
                range);
            Hit(player, weapon, rank, origin, forward, range);
            return true;
        }

        private void Hit(
            Player player,
            ItemDrop.ItemData weapon,
            int rank,
            Vector3 origin,
            Vector3 forward,
            float range)
        {
            // The sweep radius is half of LineWidth (0.6), along the possibly shortened range.
            int count = Physics.SphereCastNonAlloc(
                origin,
                radius: AtgeirGaleRules.LineWidth * 0.5f,
                forward,
                _hits,
                range,
                CharacterMask,
                QueryTriggerInteraction.Ignore);
            if (count <= 0) return;
            // A full buffer may have dropped some hits, so the cast deals no damage at all and
            // only clears the buffer.
            if (count >= _hits.Length)
            {
                ClearHits(count);
                return;
            }

            HitData.DamageTypes damage = weapon.GetDamage();
            // Damage is scaled once by the rank and skill multiplier; each target then receives
            // its own clone.
            damage.Modify(
                AtgeirGaleRules.DamageMultiplier(rank, player.GetSkillFactor(Skills.SkillType.Polearms)));
            _hitTargets.Clear();
            try
            {
                for (int index = 0; index < count; index++)
                {
                    Collider collider = _hits[index].collider;
                    if (collider == null) continue;
                    Character target = collider.GetComponentInParent<Character>();
                    if (target == null || target == player || target.IsDead() || target.IsTamed() ||
                        !BaseAI.IsEnemy(player, target) || !_hitTargets.Add(target.GetInstanceID()))
                        continue;
                    Vector3 point = target.GetCenterPoint();
                    // Targets hidden behind an obstacle, as seen from the thrust origin, are
                    // skipped even though the sweep touched them.
                    if (Physics.Linecast(origin, point, ObstacleMask, QueryTriggerInteraction.Ignore))
                        continue;
                    HitData hit = new HitData();
                    hit.m_point = point;
                    hit.m_dir = forward;
                    hit.SetAttacker(player);
                    hit.m_damage = damage.Clone();
                    hit.m_pushForce = AtgeirGaleRules.Knockback;
                    hit.m_staggerMultiplier = AtgeirGaleRules.Stagger;
                    // The talent hook runs on the hit before it is applied to the target.
                    WeaponTalents.Hit(target, hit, false);
                    target.Damage(hit);
                    // If applying a hit leaves the player dead, teleporting, staggering or not
                    // owning, the remaining targets are skipped. Switching weapons ends the loop
                    // the same way. The finally block still clears the buffers.
                    if (player.IsDead() || !player.IsOwner() || player.IsTeleporting() || player.IsStaggering())
                        break;
                    if (player.GetCurrentWeapon() != weapon) return;
                }
            }
            finally
            {
                ClearHits(count);
                _hitTargets.Clear();
            }
        }

        private void ClearHits(int count)
        {
            // Bounded by the buffer length, so an oversized count cannot index past the array.
            for (int index = 0; index < Mathf.Min(count, _hits.Length); index++)
                _hits[index] = default;
        }
    }
}
