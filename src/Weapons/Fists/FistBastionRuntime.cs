/*
 * FistBastionRules holds the constants and pure arithmetic of a guard stance that banks blocked
 * damage and releases it through punches. Its helpers return zero for NaN, infinite or
 * non-positive input. FistBastionRuntime runs the local player's stance. Execute checks the
 * player's state, rank, cooldown and stamina, resets a reserve sized from max health, starts an
 * expiry coroutine and publishes through FistBastionNetwork. Each incoming hit then passes through
 * Begin, Block, Absorb and End on a stack of HitScope records. Absorb spends the reserve to cut
 * physical damage, End banks the blocked amounts, and BeginPunch releases stored entries.
 */
using System.Collections;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Fists
{
    internal static class FistBastionRules
    {
        internal const string ActionId = "fist_bastion";
        internal const int RequiredRank = 4;
        internal const int MaximumStages = 4;
        internal const float Cost = 18f;
        internal const float Duration = 12f;
        internal const float Cooldown = 30f;
        internal const float StageFraction = 0.05f;
        internal const float ForceCapacity = 40f;
        internal const float CounterSeconds = 1.5f;
        internal const float CounterMultiplier = 1.8f;
        internal const float CounterBonus = 0.8f;
        internal const float CapacityShare = 0.2f;

        internal static int Punches(int rank)
        {
            // Rank is clamped to 1..7 and uses integer division. Ranks 1 and 2 give 3 punches,
            // rank 3 gives 4, rank 4 gives 5 (3 + 12/6) and rank 7 gives 7.
            return 3 + (System.Math.Max(1, System.Math.Min(7, rank)) - 1) * 4 / 6;
        }

        internal static float Blocked(float before, float after)
        {
            if (!Finite(before) || !Finite(after) || before <= 0f || after < 0f)
            {
                return 0f;
            }
            // A hit that raised the value, rather than lowering it, counts as nothing blocked.
            return Mathf.Max(0f, before - after);
        }

        internal static bool Finite(float n)
        {
            return !float.IsNaN(n) && !float.IsInfinity(n);
        }

        internal static float Capacity(float health)
        {
            // Example: 200 max health gives a capacity of 40.
            return Finite(health) && health > 0f ? health * CapacityShare : 0f;
        }

        // A perfect guard banks half the capacity, a normal guard a quarter;
        // overflow beyond the capacity is cut.
        internal static float Charge(float reserve, float capacity, bool perfect)
        {
            // Example: with capacity 40 and reserve 25, a perfect guard adds 20 and the result is
            // capped at 40.
            return !Finite(reserve) || !Finite(capacity) || capacity <= 0f
                ? 0f
                : Mathf.Min(capacity, Mathf.Max(0f, reserve) + capacity * (perfect ? 0.5f : 0.25f));
        }

        internal static float Spend(float reserve, float physical, float rate)
        {
            return !Finite(reserve) || !Finite(physical) || !Finite(rate) ||
                   reserve <= 0f || physical <= 0f || rate <= 0f
                ? 0f
                : Mathf.Min(reserve, physical * rate);
        }

        internal static int Stages(float reserve, float capacity)
        {
            return !Finite(reserve) || !Finite(capacity) || capacity <= 0f
                ? 0
                : Mathf.Clamp(
                    Mathf.CeilToInt(Mathf.Min(reserve / capacity, 1f) * MaximumStages - 0.00001f),
                    0,
                    MaximumStages);
        }

        internal static float Remaining(long until, double now)
        {
            // until is in milliseconds. A remainder above Duration + 0.5 is treated as invalid and
            // yields 0, and any other positive remainder is capped at 12.
            double remaining = until / 1000.0 - now;
            return Finite((float)remaining) && remaining > 0.0 && remaining <= Duration + 0.5
                ? (float)System.Math.Min(Duration, remaining)
                : 0f;
        }
    }

    // Execute immediately takes the stance and publishes it at cast time, so
    // remote clients see the same stance.
    internal sealed class FistBastionRuntime
    {
        /// <summary>
        /// One incoming hit. Previous links to the enclosing scope, so nested damage calls unwind
        /// correctly. Generation ties the scope to a single activation.
        /// </summary>
        internal sealed class HitScope
        {
            internal HitData Hit;
            internal HitScope Previous;
            internal float Damage;
            internal float Force;
            internal bool Perfect;
            internal bool Blocked;
            internal int Generation;
            internal bool Absorbed;
        }

        private readonly FistRuntime _fists;
        private readonly FistBastionReserve _reserve = new FistBastionReserve();
        private Coroutine _expiry;
        private double _until;
        private double _ready;
        private float _capacity;
        private HitScope _hit;
        private int _generation;
        private long _punchSequence;
        private int _maximumPunches;
        private FistBastionNetwork _network;
        /// <summary>
        /// The revision captured at Execute. Active turns false once the network component's
        /// revision moves on.
        /// </summary>
        private ushort _authorityRevision;

        internal FistBastionRuntime(FistRuntime fists)
        {
            _fists = fists;
        }

        private Player Player => _fists.Player;

        internal bool Active =>
            _fists.Valid && _network != null && _network.Ready &&
            _network.AuthorityRevision == _authorityRevision && Time.timeAsDouble < _until;

        private float ChargeFraction =>
            _capacity > 0f
                ? Mathf.Clamp01(Mathf.Max(_reserve.Damage / _capacity, _reserve.Force / FistBastionRules.ForceCapacity))
                : 0f;

        internal int Stages
        {
            get
            {
                // The value is already a fraction, so a capacity of 1 is passed.
                return Active
                    ? FistBastionRules.Stages(ChargeFraction, 1f)
                    : 0;
            }
        }
        internal int PunchesRemaining => Active ? _reserve.Punches : 0;
        internal int MaximumPunches => Active ? _maximumPunches : 0;
        /// <summary>
        /// Zero while the reserve is empty, even if punch entries remain.
        /// </summary>
        internal int ChargedPunches => Active && (_reserve.Damage > 0f || _reserve.Force > 0f)
            ? _reserve.Punches
            : 0;
        internal float PunchForce { get; private set; }

        internal float Remaining =>
            Mathf.Max(0f, (float)(_ready - Time.timeAsDouble));

        internal bool Execute(out FistAvailability reason)
        {
            // Executing while active switches the stance off and reports Ready.
            if (Active)
            {
                Cancel();
                reason = FistAvailability.Ready;
                return true;
            }
            // The checks run in order, and the first failing one becomes the reason.
            reason = !_fists.Valid || Player.IsSwimming() || Player.InAttack() || Player.InDodge()
                ? FistAvailability.InvalidState
                : _fists.Rank < FistBastionRules.RequiredRank
                ? FistAvailability.NotLearned
                : Remaining > 0f
                ? FistAvailability.Cooldown
                : WeaponTalents.Available(Player) < FistBastionRules.Cost
                ? FistAvailability.Stamina
                : FistAvailability.Ready;
            if (reason != FistAvailability.Ready)
            {
                return false;
            }
            // A ready network component is needed to publish, and the plugin is needed to host the
            // expiry coroutine.
            FistBastionNetwork sync = Player.GetComponent<FistBastionNetwork>();
            if (sync == null || !sync.Ready || PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current == null)
            {
                reason = FistAvailability.InvalidState;
                return false;
            }
            _network = sync;
            _authorityRevision = sync.AuthorityRevision;

            _capacity = FistBastionRules.Capacity(Player.GetMaxHealth());
            if (_capacity <= 0f)
            {
                reason = FistAvailability.InvalidState;
                return false;
            }
            _reserve.Reset(_capacity, _fists.Rank);
            _until = Time.timeAsDouble + FistBastionRules.Duration;
            _maximumPunches = _reserve.Punches;
            _punchSequence = 0L;
            PunchForce = 0f;
            // Bumping the generation makes End ignore scopes left over from an earlier activation.
            _generation++;
            // Cost and cooldown pass through WeaponTalents with base values of 18 and 30.
            Player.UseStamina(WeaponTalents.Cost(Player, FistBastionRules.Cost));
            _ready = Time.timeAsDouble + WeaponTalents.Cooldown(
                Player, Skills.SkillType.Unarmed, FistBastionRules.Cooldown);
            _expiry = PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current.StartCoroutine(Expire());
            // Sound codes used here: 1 start, 0 plain update, 2 charged, 3 punch release, 4
            // reserve emptied.
            Publish(1);
            return true;
        }

        private IEnumerator Expire()
        {
            yield return new WaitForSeconds(FistBastionRules.Duration);
            // Cleared first so that Cancel does not stop the coroutine that is calling it.
            _expiry = null;
            Cancel();
        }

        // Begin the per-source block scope.
        internal HitScope Begin(HitData hit)
        {
            // Only blockable hits with a finite, non-zero direction qualify. The hit direction
            // must not point along the player's facing, so the hit has to come from the front.
            if (!Active || hit == null || !hit.m_blockable || !Player.IsBlocking() ||
                !FistBastionBlockPatch.UsesFists(Player) || !FistBastionRules.Finite(hit.m_dir.sqrMagnitude) ||
                hit.m_dir.sqrMagnitude < 0.0001f || Vector3.Dot(hit.m_dir, Player.transform.forward) > 0f)
            {
                return null;
            }
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.IsTamed() || !BaseAI.IsEnemy(Player, attacker))
            {
                return null;
            }

            // Pushes the new scope; End pops it back to Previous.
            var scope = new HitScope { Hit = hit, Previous = _hit, Generation = _generation };
            _hit = scope;
            return scope;
        }

        internal void Block(HitData hit, bool perfect, float blockedDamage, float blockedForce)
        {
            // Only the innermost scope's exact HitData is recorded, only once, and only for a
            // positive blocked amount.
            if (!Active || _hit == null || !ReferenceEquals(_hit.Hit, hit) ||
                _hit.Blocked || blockedDamage <= 0f)
            {
                return;
            }
            _hit.Blocked = true;
            _hit.Perfect = perfect;
            _hit.Damage = blockedDamage;
            _hit.Force = blockedForce;
        }

        // Spends the reserve against the physical part of the blocked hit that
        // is still in flight.
        internal void Absorb(HitData hit)
        {
            if (!Active || _hit == null || !_hit.Blocked || _hit.Absorbed ||
                !ReferenceEquals(_hit.Hit, hit) || !Player.IsBlocking())
            {
                return;
            }
            // Marked before the early exits below, so each hit gets at most one absorption
            // attempt.
            _hit.Absorbed = true;
            float physical = hit.m_damage.GetTotalPhysicalDamage();
            float rate = Game.m_localDamgeTakenRate;
            // Hits worth 0.1 or less after the local damage rate leave the reserve untouched.
            if (hit.GetTotalDamage() * rate <= 0.1f)
            {
                return;
            }
            float spend = FistBastionRules.Spend(_reserve.Damage, physical, rate);
            if (spend <= 0f || physical <= 0f || rate <= 0f)
            {
                return;
            }
            // Example: physical 30 at rate 0.5 is 15 effective. Spending 10 gives a factor of 1/3,
            // which scales blunt, slash and pierce while other damage types pass unchanged.
            float factor = Mathf.Clamp01(1f - spend / (physical * rate));
            hit.m_damage.m_blunt *= factor;
            hit.m_damage.m_slash *= factor;
            hit.m_damage.m_pierce *= factor;
            _reserve.Absorb(spend);
            Publish(_reserve.Damage <= 0.0001f ? 4 : 0);
        }

        internal void End(HitScope scope, bool completed)
        {
            // A scope from an earlier generation is dropped without touching the current stack.
            if (scope == null || scope.Generation != _generation)
            {
                return;
            }

            _hit = scope.Previous;
            if (!completed || !Active || !scope.Blocked || scope.Generation != _generation)
            {
                return;
            }

            // The reserve is banked only after the hit completed while the stance was still active
            // and the hit was blocked.
            _reserve.Charge(scope.Damage, scope.Force);
            Publish(2);
        }

        // A charged release spends one carried punch entry.
        internal float BeginPunch()
        {
            PunchForce = 0f;
            // The sequence advances only while Active, because the short circuit skips the
            // increment otherwise.
            if (!Active || !_reserve.Release(++_punchSequence, out float damage, out float force))
            {
                return 0f;
            }
            PunchForce = force;
            Publish(3);
            return damage;
        }

        private void Publish(int sound)
        {
            // Publishes zeros once inactive, so remote visuals hide.
            _network?.Publish(
                Active ? ChargeFraction : 0f,
                Active ? Mathf.Max(0f, (float)(_until - Time.timeAsDouble)) : 0f,
                sound);
        }

        internal void Cancel()
        {
            // Cancel on an idle runtime publishes nothing.
            bool wasActive = _until > 0.0;
            _until = 0.0;
            _reserve.Clear();
            _capacity = 0f;
            _generation++;
            _hit = null;
            PunchForce = 0f;
            _maximumPunches = 0;
            if (_expiry != null && PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current != null)
            {
                PRIRONOR.Weapons.Kernel.MTSwordPlugin.Current.StopCoroutine(_expiry);
            }
            _expiry = null;
            if (wasActive)
            {
                Publish(0);
            }
        }
    }
}
