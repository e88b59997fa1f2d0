/*
 * Performs the atgeir sweep for the local player as one immediate strike, without a movement
 * operation. TryExecute validates through AtgeirSweepRules, spends stamina, sets the cooldown,
 * trains polearm mastery and sends the sweep effect. It then calls Hit, which gathers characters
 * in a sphere and damages the enemies inside the range and arc.
 */
using System.Collections.Generic;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal sealed class AtgeirSweepRuntime
    {
        private static readonly int CharacterMask =
            LayerMask.GetMask("character", "character_net");
        /// <summary>
        /// A query that fills all 128 slots is treated as possibly truncated, and the sweep hits
        /// nothing.
        /// </summary>
        private const int ColliderCapacity = 128;

        private readonly SwordPlayerSession _session;
        private double _availableAt;
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        private readonly HashSet<int> _hitTargets = new HashSet<int>();

        internal AtgeirSweepRuntime(SwordPlayerSession session)
        {
            _session = session;
        }

        internal float CooldownRemaining
        {
            get { return Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble)); }
        }

        /// <summary>
        /// Player checks come first and report InvalidState. The rest goes to
        /// AtgeirSweepRules.Evaluate with the polearm rank, the stamina figure from
        /// Talents.WeaponTalents.Available and the stored cooldown time.
        /// </summary>
        internal AtgeirSweepAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                if (player == null || player != Player.m_localPlayer ||
                    !player.IsOwner() || player.IsDead() || player.IsTeleporting() ||
                    player.IsStaggering())
                {
                    return AtgeirSweepAvailability.InvalidState;
                }
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                return AtgeirSweepRules.Evaluate(
                    weapon?.m_shared?.m_skillType == Skills.SkillType.Polearms,
                    _session.WeaponMastery.Rank(Progression.WeaponMasteryKind.Polearms),
                    Talents.WeaponTalents.Available(player),
                    Time.timeAsDouble, _availableAt);
            }
        }

		internal bool TryExecute(out AtgeirSweepAvailability result)
        {
            result = Availability;
            if (result != AtgeirSweepAvailability.Ready)
            {
                return false;
            }
            Player player = _session.Player;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // Once Ready is confirmed, costs are applied before hitting. Stamina, cooldown and
            // mastery training of 3 are spent even when no enemy is struck.
            player.UseStamina(Talents.WeaponTalents.Cost(player, AtgeirSweepRules.StaminaCost));
			_availableAt = Time.timeAsDouble + Talents.WeaponTalents.Cooldown(_session.Player,
				Skills.SkillType.Polearms, AtgeirSweepRules.CooldownSeconds);
			_session.TrainWeapon(Progression.WeaponMasteryKind.Polearms, 3);
            Vector3 origin = player.transform.position;
            Vector3 forward = player.transform.forward;
            int rank = _session.WeaponMastery.Rank(Progression.WeaponMasteryKind.Polearms);
            float range = Talents.WeaponTalents.Reach(player, Skills.SkillType.Polearms,
                AtgeirSweepRules.Range(rank));
            // The effect alternates with the PulseIndex of the sweep action: an even index sends
            // Sweep and an odd one SweepReturn, so 0, 1, 2 give Sweep, SweepReturn, Sweep.
            WeaponArts.WeaponArtVfxRpc.Send(
                _session.PreparedWeaponAttacks.PulseIndex(AtgeirSweepRules.ActionId) % 2 == 0
                    ? WeaponArts.WeaponArtVfxRpc.Shape.Sweep
                    : WeaponArts.WeaponArtVfxRpc.Shape.SweepReturn,
                origin, forward, range);
            Hit(player, weapon, rank, origin, forward, range);
			return true;
        }

        private void Hit(Player player, ItemDrop.ItemData weapon, int rank, Vector3 origin,
            Vector3 forward, float range)
        {
            // The radius is range plus 1.5 so colliders at the edge still register. The exact
            // horizontal range test runs per target.
            int count = Physics.OverlapSphereNonAlloc(origin + Vector3.up * 0.9f,
                range + 1.5f, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            if (count >= _colliders.Length)
            {
                Clear(count);
                return;
            }
            HitData.DamageTypes damage = weapon.GetDamage();
            float mastery = AtgeirSweepRules.DamageMultiplier(
                rank, player.GetSkillFactor(Skills.SkillType.Polearms));
            damage.Modify(mastery);
            _hitTargets.Clear();
            float minimumDot = Mathf.Cos(AtgeirSweepRules.HalfAngleDegrees * Mathf.Deg2Rad);
            for (int i = 0; i < count; i++)
            {
                Collider collider = _colliders[i];
                if (collider == null)
                {
                    continue;
                }
                Character target = collider.GetComponentInParent<Character>();
                if (target == null || target == player || target.IsDead() ||
                    target.IsTamed() || !BaseAI.IsEnemy(player, target))
                {
                    continue;
                }
                int instanceId = target.GetInstanceID();
                // Deduplication runs before the geometry test, so a character's extra colliders
                // are skipped whether or not that character was hit.
                if (!_hitTargets.Add(instanceId))
                {
                    continue;
                }
                Vector3 toTarget = target.GetCenterPoint() - origin;
                toTarget.y = 0f;
                float distanceSquared = toTarget.sqrMagnitude;
                // Rejects targets outside the range or outside the arc. A target almost on top of
                // the player, with a squared distance of 0.001 or less, skips the angle test
                // because its direction cannot be normalized, and is struck along forward instead.
                if (distanceSquared > range * range ||
                    (distanceSquared > 0.001f &&
                    Vector3.Dot(forward, toTarget.normalized) < minimumDot))
                {
                    continue;
                }
                HitData hit = new HitData();
                hit.m_point = target.GetCenterPoint();
                hit.m_dir = toTarget.sqrMagnitude > 0.001f
                    ? toTarget.normalized
                    : forward;
                hit.m_attacker = player.GetZDOID();
                hit.m_damage = damage.Clone();
                hit.m_pushForce = AtgeirSweepRules.Knockback;
                hit.m_staggerMultiplier = AtgeirSweepRules.Stagger;
                Talents.WeaponTalents.Hit(target, hit, false);
                target.Damage(hit);
            }
            // Empties the slots this query used, so the buffer holds no character references
            // between sweeps.
            Clear(count);
        }

        private void Clear(int count)
        {
            for (int i = 0; i < count; i++)
            {
                _colliders[i] = null;
            }
        }
    }
}
