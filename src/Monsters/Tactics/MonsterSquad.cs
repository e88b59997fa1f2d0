/*
 * Coordinates every monster attacking one target. Members sit in a fixed array of up to 16, and
 * each keeps its Squad and SquadIndex back-reference in step with it. Tick, run on a schedule by
 * MonsterSquadCoordinator, drops invalid members, counts roles, updates the facing anchor and the
 * target's habits, starts retreats, chooses a formation, picks attackers, and writes each member's
 * Order and Slot. Instances are pooled, so Reset runs before reuse and Clear before return.
 */
using PRIRONOR.Monsters.Kernel;
using UnityEngine;

namespace PRIRONOR.Monsters.Tactics
{
    internal sealed class MonsterSquad
    {
        /// <summary>
        /// Add silently ignores members past this count.
        /// </summary>
        public const int MaxMembers = 16;

        internal int TargetId;
        internal float NextTick;
        internal int Count;
        internal int AerialCount;
        private Character _target;
        private Formation _formation;
        private float _blockHabit;
        /// <summary>
        /// Both habits are running values from TacticsRules.Habit and are read as present once they
        /// exceed 0.5.
        /// </summary>
        private float _bowHabit;
        private bool _hadLeader;
        /// <summary>
        /// Until this time the squad hesitates; it is set two seconds after the last mini-boss
        /// member disappears.
        /// </summary>
        private float _hesitateUntil;
        // The bearing the ring is laid out around. It is not the target's raw heading: that is
        // recomputed from where the target stands, and a body pacing a circle sweeps it round and
        // round, so a ring laid out around it never sits still and no member ever reaches its slot.
        private float _anchorFacing;
        internal float AnchorFacing => _anchorFacing;

        /// <summary>
        /// _priority, _attack and _angle run parallel to _members and hold meaning only for indices
        /// below Count during a tick.
        /// </summary>
        private readonly MonsterTacticsBinding[] _members = new MonsterTacticsBinding[MaxMembers];
        private readonly float[] _priority = new float[MaxMembers];
        private readonly bool[] _attack = new bool[MaxMembers];
        private readonly float[] _angle = new float[MaxMembers];
        private float _lastCallout = -999f;
        private float _anchoredAt = -999f;

        internal void Reset(Character target, int targetId, float nextTick)
        {
            _target = target;
            TargetId = targetId;
            NextTick = nextTick;
            Count = 0;
            AerialCount = 0;
            _formation = Formation.None;
            _blockHabit = _bowHabit = 0;
            _hadLeader = false;
            _hesitateUntil = 0;
            _lastCallout = -999;
            _anchoredAt = -999;
        }

        internal void Add(MonsterTacticsBinding member)
        {
            if (Count >= MaxMembers) return;
            member.Squad = this;
            member.SquadIndex = Count;
            _members[Count++] = member;
        }

        internal void Remove(MonsterTacticsBinding member)
        {
            // The back-reference is cleared even when the index is stale, and the array is touched
            // only if the slot really holds this member. The last member is swapped into the hole:
            // with Count 3, removing index 0 moves the member at 2 to 0.
            var i = member.SquadIndex;
            member.Squad = null;
            member.SquadIndex = -1;
            if (i < 0 || i >= Count || _members[i] != member) return;
            var last = --Count;
            _members[i] = _members[last];
            if (_members[i] != null) _members[i].SquadIndex = i;
            _members[last] = null;
        }

        internal void Clear()
        {
            for (int i = 0; i < Count; i++)
            {
                if (_members[i] == null) continue;
                _members[i].Squad = null;
                _members[i].SquadIndex = -1;
                // Unlike Remove, Clear also resets each member's Order to Engage and wipes the
                // whole array, not just the first Count entries.
                _members[i].Order = SquadOrder.Engage;
            }
            System.Array.Clear(_members, 0, MaxMembers);
            Count = 0;
            _target = null;
        }

        internal bool Tick(float now, MonsterDifficulty difficulty)
        {
            // A false return tells the coordinator to recycle the squad: the target is gone or
            // dead, or no valid member remains.
            if (_target == null || _target.IsDead()) return false;
            DropInvalidMembers();
            if (Count == 0) return false;

            var profile = TacticsRules.Profile(difficulty);
            var targetPos = _target.transform.position;
            var targetForward = _target.transform.forward;
            // The bearing is in degrees, measured from +z toward +x, so facing +x gives 90; Around
            // uses the same convention to turn angles back into points.
            var currentFacing = Mathf.Atan2(targetForward.x, targetForward.z) * Mathf.Rad2Deg;
            // Re-laid out only on a real turn the target holds. Orbiting and the half-second
            // resample both move the bearing a little and would make the ring sweep back onto the
            // body.
            if (TacticsRules.ShouldMoveFacingAnchor(_anchorFacing, currentFacing, now, _anchoredAt))
            {
                _anchorFacing = currentFacing;
                _anchoredAt = now;
            }
            var facing = _anchorFacing;
            ReadHabits();

            int shields = 0, archers = 0, skirmishers = 0, packMembers = 0, bruteCount = 0;
            int aerial = 0;
            bool leader = false;
            Vector3 frontAverage = Vector3.zero;

            for (int i = 0; i < Count; i++)
            {
                var m = _members[i];
                if (m.IsMiniBoss) leader = true;
                switch (m.Role)
                {
                    case CreatureRole.Shield: shields++; frontAverage += m.transform.position; break;
                    case CreatureRole.Archer: archers++; break;
                    case CreatureRole.Skirmisher: skirmishers++; break;
                    case CreatureRole.Pack: packMembers++; break;
                    case CreatureRole.Brute: bruteCount++; break;
                    // Each body owns the index its LATEST sweep handed it. Counting every member
                    // whose role is Aerial would reuse a stale slot whenever the squad lost a member
                    // mid-sweep, and two bodies would steer at the same circle point.
                    case CreatureRole.Aerial:
                        m.AerialIndex = aerial++;
                        break;
                }
                TryStartRetreat(m, profile, now, targetPos);
            }
            AerialCount = aerial;
            // Losing the last mini-boss starts a two-second hesitation that is passed on to
            // OrderFor.
            if (_hadLeader && !leader) _hesitateUntil = now + 2f;
            _hadLeader = leader;
            bool hesitating = now < _hesitateUntil;

            var chosenFormation = TacticsRules.ChooseFormation(
                shields, archers, skirmishers, packMembers, bruteCount, profile);
            // A callout is sent only when the formation changes to something other than None, and
            // only if CalloutReady allows it given the last callout.
            if (chosenFormation != _formation)
            {
                _formation = chosenFormation;
                if (chosenFormation != Formation.None && TacticsRules.CalloutReady(now, _lastCallout))
                {
                    _lastCallout = now;
                    MonsterCallouts.Send(_target, chosenFormation);
                }
            }

            // Finishing means the target is below 30% health; the max-health check avoids dividing
            // by zero.
            bool finishing = _target.GetMaxHealth() > 0f && _target.GetHealth() / _target.GetMaxHealth() < 0.3f;
            int attackers = TacticsRules.MaxAttackers(profile, _bowHabit > 0.5f, finishing);
            for (int i = 0; i < Count; i++)
            {
                var delta = _members[i].transform.position - targetPos;
                _angle[i] = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                var role = _members[i].Role;
                // These roles get float.MaxValue, which keeps them out of attack commitment below.
                // The others are ranked by their bearing against the target's current, unanchored
                // facing, their horizontal distance and the block habit, plus any active
                // commitment or relay.
                bool claimable = role == CreatureRole.Archer || role == CreatureRole.Shield
                    || role == CreatureRole.Brute || role == CreatureRole.Support
                    || role == CreatureRole.Aerial;
                _priority[i] = claimable
                    ? float.MaxValue
                    : TacticsRules.CommittedPriority(
                        TacticsRules.AttackPriority(_angle[i], currentFacing, Mathf.Sqrt(delta.x * delta.x + delta.z * delta.z),
                            _blockHabit > 0.5f, profile.ReactToPlayer),
                        _members[i].CommittedUntil > now,
                        now < _members[i].RelayUntil);
            }

            // PickAttackers fills _attack for the first Count members from their priorities and
            // the attacker budget.
            TacticsRules.PickAttackers(_priority, Count, attackers, _attack);

            for (int i = 0; i < Count; i++)
            {
                var m = _members[i];
                // Members that were not picked, and members in excluded roles, lose any commitment
                // at once.
                if (!_attack[i] || _priority[i] >= float.MaxValue)
                {
                    m.CommittedUntil = 0f;
                    continue;
                }
                // Set once per commitment. Re-stamping it every tick would never let the claim
                // lapse.
                if (m.CommittedUntil <= now)
                {
                    // A commitment lasts six seconds and restarts the flank clock that is checked
                    // below.
                    m.CommittedUntil = now + 6f;
                    m.FlankSince = now;
                }
            }

            // The ring size is counted in a first pass, so RingAngle can spread the HoldRing
            // members over the full count.
            int ringCount = 0;
            for (int i = 0; i < Count; i++)
            {
                if (TacticsRules.OrderFor(_formation, _members[i].Role, _attack[i] && _priority[i] < float.MaxValue, hesitating) == SquadOrder.HoldRing)
                    ringCount++;
            }

            // The front points from the target to the shields' centroid, or behind the target when
            // there are no shields. It is flattened, and replaced by Vector3.back if it is shorter
            // than 0.1.
            var frontDir = shields > 0 ? frontAverage / shields - targetPos : -targetForward;
            frontDir.y = 0f;
            frontDir = frontDir.sqrMagnitude > 0.01f ? frontDir.normalized : Vector3.back;
            var right = Vector3.Cross(Vector3.up, frontDir);
            int ringIndex = 0;
            int lineIndex = 0;
            int flankIndex = 0;
            for (int i = 0; i < Count; i++)
            {
                var m = _members[i];
                var order = TacticsRules.OrderFor(_formation, m.Role, _attack[i] && _priority[i] < float.MaxValue, hesitating);
                // A body that has been flanking for more than four seconds goes back to engaging.
                if (order == SquadOrder.Flank && now - m.FlankSince > 4f)
                    order = SquadOrder.Engage;
                m.Order = order;
                switch (order)
                {
                    case SquadOrder.HoldRing:
                        // Ring slots sit 3.6 units from the target, at angles laid out around the
                        // anchored facing.
                        m.Slot = Around(targetPos, TacticsRules.RingAngle(ringIndex++, ringCount, facing), 3.6f);
                        break;
                    case SquadOrder.HoldLine:
                        // Line slots alternate sides in three-unit steps: indices 0, 1, 2, 3 and 4
                        // give offsets 0, -3, 3, -6 and 6, all 14 units out along the front.
                        float sideways = (lineIndex % 2 == 0 ? 1f : -1f) * 3f * ((lineIndex + 1) / 2);
                        lineIndex++;
                        m.Slot = targetPos + frontDir * 14f + right * sideways;
                        break;
                    case SquadOrder.Flank:
                        // Flank slots sit closer, 2.4 units out; any other order leaves Slot
                        // unchanged.
                        m.Slot = Around(targetPos, TacticsRules.FlankAngle(flankIndex++, facing), 2.4f);
                        break;
                }
            }
            return true;
        }

        // Aerial members currently in a dive.
        internal int AerialDiving()
        {
            int n = 0;
            for (int i = 0; i < Count; i++)
                if (_members[i] != null && _members[i].Role == CreatureRole.Aerial && _members[i].Aerial == AerialPhase.Dive)
                    n++;
            return n;
        }

        private void ReadHabits()
        {
            var humanoid = _target as Humanoid;
            // The block habit follows IsBlocking at rate 0.15. The bow habit follows whether the
            // target holds a bow or crossbow at rate 0.1, and a target that is not a Humanoid
            // counts as holding neither.
            _blockHabit = TacticsRules.Habit(_blockHabit, _target.IsBlocking(), 0.15f);
            var weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
            bool usesRange = weapon != null && (weapon.m_shared.m_skillType == Skills.SkillType.Bows
                || weapon.m_shared.m_skillType == Skills.SkillType.Crossbows);
            _bowHabit = TacticsRules.Habit(_bowHabit, usesRange, 0.1f);
        }

        private static void TryStartRetreat(MonsterTacticsBinding m, DifficultyProfile profile, float now, Vector3 targetPos)
        {
            // A retreat already in progress is neither restarted nor extended.
            if (m.RetreatUntil > now) return;
            if (!TacticsRules.ShouldRetreat(m.Character.GetHealth(), m.Character.GetMaxHealth(),
                profile.RetreatHealth, m.Retreated, TacticsRules.CanRetreat(m.Role, m.IsMiniBoss))) return;
            var away = m.transform.position - targetPos;
            away.y = 0f;
            // The retreat heads straight away from the target on the ground plane, to a point 22
            // units off; when the member stands almost on the target, it heads backward along the
            // member's own facing instead.
            away = away.sqrMagnitude > 0.01f ? away.normalized : -m.transform.forward;
            m.Retreated = true;
            m.RetreatPoint = m.transform.position + away * 22f;
            m.RetreatUntil = now + 9f; // commit: never step back and forth
        }

        private void DropInvalidMembers()
        {
            // Walks backward, so swapping the last entry into a removed slot never skips an
            // unchecked member. A member is invalid when it is disabled, lacks authority, is dead
            // or tamed, or now targets someone else.
            for (int i = Count - 1; i >= 0; i--)
            {
                var m = _members[i];
                if (m == null || !m.isActiveAndEnabled || !m.HasAuthority || m.Character == null
                    || m.Character.IsDead() || m.Character.IsTamed() || m.CurrentTarget() != _target)
                {
                    if (m != null) { m.Order = SquadOrder.Engage; Remove(m); }
                    else { var last = --Count; _members[i] = _members[last]; if (_members[i] != null) _members[i].SquadIndex = i; _members[last] = null; }
                }
            }
        }

        private static Vector3 Around(Vector3 center, float angle, float radius)
        {
            var rad = angle * Mathf.Deg2Rad;
            return center + new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * radius;
        }
    }
}
