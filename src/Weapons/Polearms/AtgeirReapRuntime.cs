/*
 * Runs the atgeir reap art for the local player as a movement operation that strikes in pulses.
 * TryExecute validates through AtgeirReapRules and starts the operation through the movement
 * service. Only after that succeeds does it spend stamina, set the cooldown and train mastery. It
 * keeps the token and operation until MovementStopped or Cancel drops them. Each Pulse
 * re-validates player and weapon, sends the cut effect and hits enemies around the player, reusing
 * one collider buffer and hit set.
 */
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Kernel;
using UnityEngine;

namespace PRIRONOR.Weapons.Polearms
{
    internal sealed class AtgeirReapRuntime : System.IDisposable
    {
        private static readonly int CharacterMask =
            LayerMask.GetMask("character", "character_net");
        /// <summary>
        /// These layers block line of sight between the player and a target in the per-target test.
        /// </summary>
        private static readonly int ObstacleMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// A query that fills all 128 slots is treated as possibly truncated, and that pulse hits
        /// nothing.
        /// </summary>
        private const int ColliderCapacity = 128;

        private readonly SwordPlayerSession _session;
        private readonly IMovementService _movement;
        /// <summary>
        /// Non-null while a reap runs. Availability reports InvalidState during that time, so a
        /// second reap cannot start over the first.
        /// </summary>
        private IMovementToken _token;
        private AtgeirReapOperation _operation;
        private double _availableAt;
        private bool _disposed;
        private readonly Collider[] _colliders = new Collider[ColliderCapacity];
        private readonly System.Collections.Generic.HashSet<int> _hitTargets = new System.Collections.Generic.HashSet<int>();

        internal AtgeirReapRuntime(SwordPlayerSession session, IMovementService movement)
        {
            _session = session;
            _movement = movement;
        }

        internal float CooldownRemaining
        {
            get { return Mathf.Max(0f, (float)(_availableAt - Time.timeAsDouble)); }
        }

        internal AtgeirReapAvailability Availability
        {
            get
            {
                Player player = _session.Player;
                if (_disposed || player == null || player != Player.m_localPlayer ||
                    !player.IsOwner() || player.IsDead() || player.IsTeleporting() ||
                    player.IsStaggering() || _token != null || _movement == null)
                {
                    return AtgeirReapAvailability.InvalidState;
                }
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                // The stamina figure comes from Talents.WeaponTalents.Available and is compared
                // with the base cost of 32. TryExecute later checks the cost from
                // Talents.WeaponTalents.Cost with HaveStamina.
                return AtgeirReapRules.Evaluate(
                    weapon?.m_shared?.m_skillType == Skills.SkillType.Polearms,
                    _session.WeaponMastery.Rank(Progression.WeaponMasteryKind.Polearms),
                    Talents.WeaponTalents.Available(player),
                    Time.timeAsDouble, _availableAt);
            }
        }

		internal bool TryExecute(out AtgeirReapAvailability result)
        {
            result = Availability;
            if (result != AtgeirReapAvailability.Ready)
            {
                return false;
            }
            Player player = _session.Player;
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            // The operation is built before anything is spent, so an invalid operation or a
            // refused movement request costs nothing.
            AtgeirReapOperation operation = new AtgeirReapOperation(this, player, weapon);
            IMovementToken token;
            if (!operation.IsValid ||
                !_movement.TryStart(new MovementRequest(operation, 20), out token))
            {
                result = AtgeirReapAvailability.InvalidState;
                return false;
            }
            // After the start, the token and player are checked again. A null or inactive token,
            // or a player who can no longer continue, ends the attempt and disposes any token
            // obtained.
            if (token == null || !token.IsActive || !CanContinue(player, weapon))
            {
                if (token != null)
                {
                    token.Dispose();
                }
                result = AtgeirReapAvailability.InvalidState;
                return false;
            }
            // Stamina is checked after the movement has started, so a shortfall must dispose the
            // token to undo it.
            if (!player.HaveStamina(Talents.WeaponTalents.Cost(player, AtgeirReapRules.StaminaCost)))
            {
                token.Dispose();
                result = AtgeirReapAvailability.InsufficientStamina;
                return false;
            }
            // From here the reap counts as running. Stamina, cooldown and mastery training of 4
            // are applied once per reap, not per pulse.
            _operation = operation;
            _token = token;
            player.UseStamina(Talents.WeaponTalents.Cost(player, AtgeirReapRules.StaminaCost));
            _availableAt = Time.timeAsDouble + Talents.WeaponTalents.Cooldown(
                _session.Player, Skills.SkillType.Polearms, AtgeirReapRules.CooldownSeconds);
            _session.TrainWeapon(Progression.WeaponMasteryKind.Polearms, 4);
            return true;
        }

        /// <summary>
        /// True only while the same local, owning, living player holds the same polearm item the
        /// reap started with. Swapping weapons, dying, teleporting or staggering stops any further
        /// pulses.
        /// </summary>
        internal bool CanContinue(Player player, ItemDrop.ItemData weapon)
        {
            return !_disposed && player != null && player == _session.Player &&
                player == Player.m_localPlayer && player.IsOwner() && !player.IsDead() &&
                !player.IsTeleporting() && !player.IsStaggering() &&
                player.GetCurrentWeapon() == weapon && weapon != null &&
                weapon.m_shared?.m_skillType == Skills.SkillType.Polearms;
        }

        /// <summary>
        /// Range is recomputed on each pulse from the current rank, the talent reach and the
        /// ReapArea factor. The effect is sent from 1.1 above the player's position, in the facing
        /// direction.
        /// </summary>
        internal void Pulse(Player player, ItemDrop.ItemData weapon)
        {
            if (!CanContinue(player, weapon))
            {
                return;
            }
            int rank = _session.WeaponMastery.Rank(Progression.WeaponMasteryKind.Polearms);
            float range = Talents.WeaponTalents.Reach(player, Skills.SkillType.Polearms,
                AtgeirReapRules.Range(rank)) * MasteryArts.SaintChoiceEffects.ReapArea();
            Vector3 center = player.transform.position;
            WeaponArts.WeaponArtVfxRpc.Send(
                WeaponArts.WeaponArtVfxRpc.Shape.ReapCut,
                center + Vector3.up * 1.1f, player.transform.forward, range);
            PulseHit(player, weapon, rank, center, range);
        }

        private void PulseHit(
            Player player, ItemDrop.ItemData weapon, int rank, Vector3 center, float range)
        {
            // The sphere reaches 1 unit past range so characters whose colliders stick out still
            // register. The exact range test runs per target below.
            int count = Physics.OverlapSphereNonAlloc(center + Vector3.up * 0.9f,
                range + 1f, _colliders, CharacterMask, QueryTriggerInteraction.Ignore);
            if (count >= _colliders.Length)
            {
                Clear(count);
                return;
            }
            HitData.DamageTypes damage = weapon.GetDamage();
            float mastery = AtgeirReapRules.DamageMultiplier(
                rank, player.GetSkillFactor(Skills.SkillType.Polearms));
            damage.Modify(mastery * WeaponAttackMotion.DamageMultiplier);
            // The set holds instance ids so a character with several colliders is struck once per
            // pulse. It is emptied after each pulse, so the same enemy can be hit again by later
            // pulses.
            _hitTargets.Clear();
            try
            {
                for (int i = 0; i < count; i++)
                {
                    // Each slot is emptied as it is read, so the buffer keeps no references if the
                    // loop ends early.
                    Collider collider = _colliders[i]; _colliders[i] = null;
                    Character target = collider != null
                        ? collider.GetComponentInParent<Character>() : null;
                    if (target == null || target == player || target.IsDead() ||
                        target.IsTamed() || !BaseAI.IsEnemy(player, target) ||
                        !_hitTargets.Add(target.GetInstanceID()))
                    {
                        continue;
                    }
                    Vector3 point = target.GetCenterPoint();
                    Vector3 delta = point - center;
                    Vector3 horizontal = new Vector3(delta.x, 0f, delta.z);
                    // Per-target test: horizontal distance within range, no more than 2.5 units
                    // above or below the centre, and no obstacle between a point 1.1 above the
                    // player and the target's centre.
                    if (horizontal.sqrMagnitude > range * range ||
                        Mathf.Abs(delta.y) > 2.5f ||
                        Physics.Linecast(center + Vector3.up * 1.1f, point,
                            ObstacleMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    // Each hit gets its own Clone of the scaled damage. The push force is negated
                    // when ReapPulls is true. The rending effect's skill level scales with total
                    // physical damage but never drops below its minimum.
                    HitData hit = new HitData
                    {
                        m_point = point,
                        m_dir = horizontal.sqrMagnitude > 0.001f
                            ? horizontal.normalized : player.transform.forward,
                        m_damage = damage.Clone(),
                        m_pushForce = MasteryArts.SaintChoiceEffects.ReapPulls()
                            ? -AtgeirReapRules.Knockback : AtgeirReapRules.Knockback,
                        m_staggerMultiplier = AtgeirReapRules.Stagger,
                        m_statusEffectHash = Techniques.AirSlash.RendingEffect.Hash,
                        m_skillLevel = Mathf.Max(
                            Techniques.AirSlash.RendingEffect.MinimumSkillLevel,
                            damage.GetTotalPhysicalDamage() *
                                Techniques.AirSlash.RendingEffect.StackFactorPerDamage)
                    };
                    hit.SetAttacker(player);
                    Talents.WeaponTalents.Hit(target, hit, false);
                    target.Damage(hit);
                    Presentation.AtgeirContactRpc.Contact(player, point, hit.m_dir, 1);
                    // CanContinue is rechecked after every target, so a change of weapon or player
                    // state mid-loop stops the remaining hits.
                    if (!CanContinue(player, weapon))
                    {
                        return;
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early return, so no collider or id carries
                // over into the next pulse.
                Clear(count);
                _hitTargets.Clear();
            }
        }

        /// <summary>
        /// Ignores a stop report for any operation other than the current one, so a late callback
        /// from an earlier reap cannot clear a newer one.
        /// </summary>
        internal void MovementStopped(AtgeirReapOperation operation)
        {
            if (_operation != operation)
            {
                return;
            }
            _operation = null;
            _token = null;
        }

        /// <summary>
        /// Disposes any running token and empties the whole buffer, since the count of the last
        /// query is not known here.
        /// </summary>
        internal void Cancel()
        {
            _token?.Dispose();
            _token = null;
            _operation = null;
            Clear(_colliders.Length);
            _hitTargets.Clear();
        }

        private void Clear(int count)
        {
            for (int i = 0; i < Mathf.Min(count, _colliders.Length); i++)
            {
                _colliders[i] = null;
            }
        }

        /// <summary>
        /// Safe to call more than once. After the first call, CanContinue and Availability both
        /// refuse, so no reap can start or continue.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Cancel();
        }
    }
}
