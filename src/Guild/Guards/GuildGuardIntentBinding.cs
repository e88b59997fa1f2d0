/*
 * Attaches guild guard behaviour to an NPC by registering four intent providers with the
 * foundation's NPC intent service: a forced return to the anchor, combat, guarding with patrol,
 * and a GuildGuardLife instance. OnEnable creates a detached anchor GameObject and a patrol-target
 * GameObject at the captured spawn pose. It also binds spell and technique casters and subscribes
 * to the character's death. ReleaseBindings undoes all of this on disable, destroy or death. The
 * nested providers create states that call back into the owner, sharing its patrol, anchor and
 * caster fields. Combat targets pass through GuildGuardCombatCoordinator, which can override
 * MonsterAI targeting.
 */
using System;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Guards
{
    /// <summary>
    /// Owns the foundation intent leases for one guard and cancels them every
    /// time Unity disables the NPC GameObject or destroys its behaviour.
    /// </summary>
    public sealed class GuildGuardIntentBinding : MonoBehaviour
    {
        /// <summary>
        /// Read in Awake and read again in OnEnable when still null; OnEnable registers nothing
        /// while the MonsterAI or Character is missing.
        /// </summary>
        private MonsterAI _ai;
        private Character _character;
        private ZNetView _networkView;
        /// <summary>
        /// Both are parentless scene objects made by EnsureAnchor, so they stay put while the guard
        /// moves; MonsterAI follows one of them, and ReleaseBindings destroys both.
        /// </summary>
        private GameObject _anchor;
        private GameObject _patrolTarget;
        /// <summary>
        /// Leases returned by INpcIntentService.Register; a non-null combat, guard or return lease
        /// tells OnEnable that registration is already in place.
        /// </summary>
        private IDisposable _combatLease;
        private IDisposable _guardLease;
        private IDisposable _returnLease;
        private IDisposable _lifeLease;
        private GuildGuardLife _life;
        private INpcSpellCaster _spellCaster;
        private INpcTechniqueUser _techniqueUser;
        private CombatIntentProvider _combatProvider;
        private GuardIntentProvider _guardProvider;
        private ReturnIntentProvider _returnProvider;
        /// <summary>
        /// _deathHandled is never reset, even by ReleaseBindings, so a later OnEnable will not
        /// register a guard that has died.
        /// </summary>
        private bool _deathSubscribed;
        private bool _deathHandled;
        private bool _spawnContextCaptured;
        /// <summary>
        /// Spawn pose used for the anchor and for every patrol point; Awake seeds it from the
        /// transform and CaptureSpawnContext may overwrite it once.
        /// </summary>
        private Vector3 _anchorPosition;
        private Quaternion _anchorRotation;
        /// <summary>
        /// Bit i marks waypoint i as blocked after progress toward it stalled; cleared on arrival
        /// at any waypoint and on release.
        /// </summary>
        private int _blockedPatrolMask;
        private bool _patrolTargetNeedsUpdate;
        private bool _patrolExhausted;
        /// <summary>
        /// Values from Time.timeAsDouble: patrol holds at a reached waypoint until
        /// _pauseAtWaypointUntil, and stall checks run every 3 seconds against _bestPatrolDistance,
        /// the previously sampled horizontal distance to the waypoint.
        /// </summary>
        private double _pauseAtWaypointUntil;
        private double _nextStallCheck;
        private float _bestPatrolDistance;

        /// <summary>
        /// Serialized so it can be set per prefab; Ranged enables HoldFireForAlly and ranged
        /// tuning, and the negated check is passed to NpcHumanMelee.Tick.
        /// </summary>
        [SerializeField] private NpcCombatantRole _role;
        public NpcCombatantRole Role { get { return _role; } set { _role = value; } }

        private void Awake()
        {
            _ai = GetComponent<MonsterAI>();
            _character = GetComponent<Character>();
            _networkView = GetComponent<ZNetView>();
            _anchorPosition = transform.position;
            _anchorRotation = transform.rotation;
        }

        /// <summary>
        /// OnEnable also calls CaptureSpawnContext; whichever call first satisfies
        /// GuildGuardSpawnRules.ShouldCapture fixes the anchor pose.
        /// </summary>
        private void Start()
        {
            CaptureSpawnContext();
        }

        private void OnEnable()
        {
            if (_ai == null) _ai = GetComponent<MonsterAI>();
            if (_character == null) _character = GetComponent<Character>();
            if (_networkView == null) _networkView = GetComponent<ZNetView>();
            // Dead guards, and guards whose death was already handled, are not bound again.
            if (_ai == null || _character == null || _deathHandled || _character.IsDead()) return;

            CaptureSpawnContext();
            // Any existing lease means providers are already registered, so returning here keeps
            // one set of providers per enable cycle.
            if (_combatLease != null || _guardLease != null || _returnLease != null) return;

            INpcIntentService npcIntents;
            // Without the service the guard also gets no anchor, casters or death subscription.
            if (!MTFoundationPlugin.TryGetNpcIntents(out npcIntents))
            {
                Debug.LogWarning("MT Guild guard could not register its intent providers; vanilla MonsterAI remains active.");
                return;
            }

            EnsureAnchor();
            // Removing before adding keeps a single handler if OnEnable runs again without
            // ReleaseBindings in between; both events rebuild the spell caster and the technique
            // user.
            NpcSpellCasting.Changed -= RebindSpellCaster;
            NpcSpellCasting.Changed += RebindSpellCaster;
            NpcTechniqueCasting.Changed -= RebindSpellCaster;
            NpcTechniqueCasting.Changed += RebindSpellCaster;
            RebindSpellCaster();
            SubscribeToDeath();

            // Providers are created fresh on each successful enable; ReleaseBindings nulls them,
            // and the states they create hold only the owner reference.
            _combatProvider = new CombatIntentProvider(this);
            _guardProvider = new GuardIntentProvider(this);
            _returnProvider = new ReturnIntentProvider(this);
            _life = new GuildGuardLife(this);
            // If any registration throws, each lease obtained so far and the life object are
            // disposed, leaving no partial provider set; the event subscriptions and helper
            // objects made above remain until ReleaseBindings.
            try
            {
                _returnLease = npcIntents.Register(_ai, _returnProvider);
                _combatLease = npcIntents.Register(_ai, _combatProvider);
                _guardLease = npcIntents.Register(_ai, _guardProvider);
                _lifeLease = npcIntents.Register(_ai, _life);
                GuildGuardCombatCoordinator.Register(this);
            }
            catch (Exception error)
            {
                _combatLease?.Dispose(); _combatLease = null;
                _returnLease?.Dispose(); _returnLease = null;
                _guardLease?.Dispose(); _guardLease = null;
                _lifeLease?.Dispose(); _lifeLease = null;
                _life?.Dispose(); _life = null;
                Debug.LogException(error);
            }
        }

        /// <summary>
        /// OnDisable and OnDestroy both release; every disposal is null-guarded and the fields are
        /// nulled, so a second call finds nothing left to dispose.
        /// </summary>
        private void OnDisable()
        {
            ReleaseBindings();
        }

        private void OnDestroy()
        {
            ReleaseBindings();
        }

        /// <summary>
        /// Death is recorded before releasing so that OnEnable will not register this guard again.
        /// </summary>
        private void OnGuardDeath()
        {
            _deathHandled = true;
            ReleaseBindings();
        }

        private void SubscribeToDeath()
        {
            // _deathSubscribed stops OnGuardDeath from being added to m_onDeath twice.
            if (_deathSubscribed || _character == null) return;
            _character.m_onDeath += OnGuardDeath;
            _deathSubscribed = true;
        }

        private void ReleaseBindings()
        {
            // Order: stop rebinding and dispose casters, drop the death handler, leave the
            // coordinator, dispose life, clear a follow target only if it is one of this binding's
            // helper objects, then dispose the leases and destroy the helpers.
            NpcSpellCasting.Changed -= RebindSpellCaster;
            NpcTechniqueCasting.Changed -= RebindSpellCaster;
            _spellCaster?.Dispose();
            _spellCaster = null;
            _techniqueUser?.Dispose();
            _techniqueUser = null;
            if (_deathSubscribed && _character != null)
            {
                _character.m_onDeath -= OnGuardDeath;
                _deathSubscribed = false;
            }
            GuildGuardCombatCoordinator.Unregister(this);
            _lifeLease?.Dispose(); _lifeLease = null;
            _life?.Dispose(); _life = null;
            if (_ai != null)
            {
                GameObject followTarget = _ai.GetFollowTarget();
                if (followTarget == _anchor || followTarget == _patrolTarget) _ai.SetFollowTarget(null);
            }
            _combatLease?.Dispose(); _combatLease = null;
            _returnLease?.Dispose(); _returnLease = null;
            _guardLease?.Dispose(); _guardLease = null;
            _combatProvider = null; _guardProvider = null; _returnProvider = null;
            if (_anchor != null) { Destroy(_anchor); _anchor = null; }
            if (_patrolTarget != null) { Destroy(_patrolTarget); _patrolTarget = null; }
            // Patrol state is reset so the next EnsureAnchor picks its first waypoint again from
            // GuildGuardPatrolRules.InitialWaypoint.
            _patrolIndex = -1;
            _blockedPatrolMask = 0;
            _patrolTargetNeedsUpdate = false;
            _patrolExhausted = false;
            _pauseAtWaypointUntil = 0d;
            _nextStallCheck = 0d;
            _bestPatrolDistance = 0f;
        }

        private void RebindSpellCaster()
        {
            // Rebuilds both casters whenever NpcSpellCasting or NpcTechniqueCasting raises
            // Changed; only a living Captain gets a spell caster, while any living Humanoid with
            // GuildGuardEquipment gets a technique user.
            _spellCaster?.Dispose();
            _spellCaster = null;
            var body = _character as Humanoid;
            var equipment = GetComponent<GuildGuardEquipment>();
            if (body != null && !body.IsDead() && equipment != null && equipment.Occupation == GuildGuardOccupation.Captain)
                _spellCaster = NpcSpellCasting.Attach(body);

            _techniqueUser?.Dispose();
            _techniqueUser = null;
            if (body != null && !body.IsDead() && equipment != null)
                _techniqueUser = NpcTechniqueCasting.Attach(body);

            // With no spell caster, a technique user that implements INpcTechniqueMana draws on
            // its own mana sized by guard rank; captains skip this call.
            var mana = _techniqueUser as INpcTechniqueMana;
            if (_spellCaster == null && mana != null)
                mana.UseOwnMana(GuildNpcRepertoireRules.GuardRank(equipment.Occupation, GuildGuardMagicWorld.Stage()));
        }

        private bool TickTechnique(Character target, float dt)
        {
            // Returns true when the technique user took control this frame, which makes Drive
            // return Owned.
            if (_techniqueUser == null || target == null) return false;
            var equipment = GetComponent<GuildGuardEquipment>();
            if (equipment == null) return false;
            var occupation = equipment.Occupation;
            // Learn runs on every tick with a seed from the network view and an occupation-based
            // count; Tick then gets a rank from occupation and world stage.
            _techniqueUser.Learn(NpcRepertoireSeed.Get(_networkView), GuildNpcRepertoireRules.GuardCount(occupation));
            return _techniqueUser.Tick(target, GuildNpcRepertoireRules.GuardRank(occupation, GuildGuardMagicWorld.Stage()), dt);
        }

        /// <summary>Rotates aside when a friendly guard occupies the bow line.</summary>
        private bool HoldFireForAlly(Character target)
        {
            // Only a ranged guard with an ally in its line of fire reacts; false lets Drive carry
            // on to melee and pursuit.
            if (_role != NpcCombatantRole.Ranged || target == null || _character == null ||
                !NpcLineOfFire.AllyInLine(_character, target)) return false;
            var to = target.transform.position - _character.transform.position; to.y = 0f;
            // Skips when guard and target are within 0.1 units horizontally, because the direction
            // would be too short to normalise.
            if (to.sqrMagnitude < 0.01f) return false;
            // Cross(up, dir) points to the guard's right in Unity's axes; facing +Z gives +X, and
            // _strafeSign picks right or left.
            var side = Vector3.Cross(Vector3.up, to.normalized);
            // A hit within 1.5 units on the strafe side, cast from one unit above the feet, flips
            // the sign, and the flip persists so later calls keep strafing the other way.
            if (Physics.Raycast(_character.transform.position + Vector3.up, side * _strafeSign, 1.5f)) _strafeSign = -_strafeSign;
            _character.SetMoveDir(side * _strafeSign);
            _character.SetLookDir(to.normalized, 0f);
            return true;
        }

        /// <summary>
        /// Shared by every CombatIntentState this binding creates, so motor and melee state carry
        /// across combat entries until reset.
        /// </summary>
        private readonly NpcMeleeMotor _motor = new NpcMeleeMotor();
        private readonly NpcHumanMelee _humanMelee = new NpcHumanMelee();
        private float _strafeSign = 1f;
        /// <summary>
        /// -1 means no waypoint is chosen; EnsureAnchor and UpdatePatrol then pick one via
        /// InitialWaypoint.
        /// </summary>
        private int _patrolIndex = -1;

        internal Character AssignedTarget { get; set; }
        internal Vector3 GuardAnchor => _anchor != null ? _anchor.transform.position : transform.position;
        internal NpcCombatantRole CombatRole => _role;
        internal bool CanReceiveCombatAssignment
        {
            get
            {
                // Returning guards and guards without an anchor never take assignments.
                if (_character == null || _anchor == null || (_returnProvider != null && _returnProvider.Returning)) return false;
                // A guard with no network view counts as authoritative; otherwise this peer must
                // own a valid view.
                bool authoritative = _networkView == null || (_networkView.IsValid() && _networkView.IsOwner());
                // Squared distance from the anchor, not a plain distance, is what
                // CanReceiveAssignment receives.
                float distance = (_character.transform.position - _anchor.transform.position).sqrMagnitude;
                return GuildGuardCombatRules.CanReceiveAssignment(authoritative, !_character.IsDead(), distance);
            }
        }

        internal bool CanEngage(Character target)
        {
            if (target == null || target.IsDead() || _ai == null || !_ai.IsEnemy(target)) return false;
            // 784 is 28 squared, so an enemy must lie within 28 units of the anchor, not of the
            // guard, to be engaged.
            return (target.transform.position - GuardAnchor).sqrMagnitude <= 784f;
        }

        internal void ApplyAssignedTarget(NpcContext context)
        {
            // Without a coordinator assignment the AI's own target is left alone.
            if (context == null || context.Ai == null) return;
            Character target;
            if (!GuildGuardCombatCoordinator.TryGetAssignedTarget(this, out target)) return;
            // An engageable assignment is written only if it differs from the current target; a
            // null or unengageable one clears the AI target.
            if (target != null && CanEngage(target))
            {
                if (context.Ai.GetTargetCreature() != target) GuildGuardFields.AssignTarget(context.Ai, target);
            }
            else GuildGuardFields.ClearTarget(context.Ai);
        }

        private void EnsureAnchor()
        {
            // Helpers are created at the stored spawn pose; the anchor carries the spawn rotation,
            // which SetPatrolTargetPosition copies onto the patrol target.
            if (_anchor == null)
            {
                var anchor = new GameObject("MT_GuildGuardAnchor");
                anchor.transform.SetPositionAndRotation(_anchorPosition, _anchorRotation);
                _anchor = anchor;
            }
            if (_patrolTarget == null) _patrolTarget = new GameObject("MT_GuildGuardPatrolTarget");
            // The first waypoint is chosen here and the stall check is armed 3 seconds out, with
            // the current distance as its baseline.
            if (_patrolIndex < 0)
            {
                _patrolIndex = GuildGuardPatrolRules.InitialWaypoint(InstanceId);
                SetPatrolTargetPosition();
                _bestPatrolDistance = DistanceToPatrolTarget();
                _nextStallCheck = Time.timeAsDouble + 3d;
            }
        }

        private void CaptureSpawnContext()
        {
            // A valid network view counts as authoritative; ShouldCapture also sees whether
            // capture already happened.
            var view = GetComponent<ZNetView>();
            bool authoritative = view != null && view.IsValid();
            if (!GuildGuardSpawnRules.ShouldCapture(authoritative, _spawnContextCaptured)) return;
            _anchorPosition = transform.position;
            _anchorRotation = transform.rotation;
            _spawnContextCaptured = true;
            // On capture the helpers move to the new pose and the stall baseline restarts from it.
            if (_anchor != null) _anchor.transform.SetPositionAndRotation(_anchorPosition, _anchorRotation);
            if (_patrolTarget != null) SetPatrolTargetPosition();
            _bestPatrolDistance = DistanceToPatrolTarget();
            _nextStallCheck = Time.timeAsDouble + 3d;
        }

        /// <summary>Corrects guard context each tick without replacing vanilla targeting.</summary>
        internal void MaintainGuard(NpcContext context)
        {
            // With an assignment, any other AI target is cleared but the assignment itself is
            // applied only by ApplyAssignedTarget in combat; without one, only targets failing
            // CanEngage are dropped.
            if (context == null || context.Ai == null) return;
            Character target = context.Ai.GetTargetCreature();
            Character assigned;
            bool physical = GuildGuardCombatCoordinator.TryGetAssignedTarget(this, out assigned);
            if (physical)
            {
                if (target != null && target != assigned) GuildGuardFields.ClearTarget(context.Ai);
            }
            else if (target != null && !CanEngage(target)) GuildGuardFields.ClearTarget(context.Ai);
            UpdatePatrol(context.Ai);
        }

        private void UpdatePatrol(MonsterAI ai)
        {
            // Precedence: exhausted patrol follows the anchor, a pause follows the reached
            // waypoint, and otherwise the current waypoint is placed if needed and followed.
            if (ai == null || _anchor == null || _patrolTarget == null) return;
            if (_patrolExhausted)
            {
                SetFollowTarget(ai, _anchor);
                return;
            }

            double now = Time.timeAsDouble;
            if (now < _pauseAtWaypointUntil)
            {
                SetFollowTarget(ai, _patrolTarget);
                return;
            }
            if (_patrolIndex < 0)
            {
                _patrolIndex = GuildGuardPatrolRules.InitialWaypoint(InstanceId);
                SetPatrolTargetPosition();
                _patrolTargetNeedsUpdate = false;
                _bestPatrolDistance = DistanceToPatrolTarget();
                _nextStallCheck = now + 3d;
            }
            else if (_patrolTargetNeedsUpdate)
            {
                SetPatrolTargetPosition();
                _patrolTargetNeedsUpdate = false;
                _bestPatrolDistance = DistanceToPatrolTarget();
                _nextStallCheck = now + 3d;
            }
            SetFollowTarget(ai, _patrolTarget);
            // Distance is horizontal, so height differences on slopes do not block arrival.
            Vector3 toWaypoint = _patrolTarget.transform.position - transform.position; toWaypoint.y = 0f;
            float remainingSq = toWaypoint.sqrMagnitude;
            // Example: arriving at waypoint i clears the mask, advances the index and pauses 2.5
            // s; during the pause the helper still marks i, and then this method moves it to the
            // new waypoint.
            if (GuildGuardPatrolRules.IsArrived(remainingSq))
            {
                _blockedPatrolMask = 0;
                _patrolIndex = GuildGuardPatrolRules.NextAvailableWaypoint(_patrolIndex, _blockedPatrolMask);
                _patrolTargetNeedsUpdate = true;
                _pauseAtWaypointUntil = now + 2.5d;
            }
            else if (now >= _nextStallCheck)
            {
                // Every 3 seconds IsStalled compares the previous sample with the current
                // distance; without a stall, the current distance becomes the next baseline.
                float remaining = Mathf.Sqrt(remainingSq);
                if (GuildGuardPatrolRules.IsStalled(_bestPatrolDistance, remaining))
                {
                    // Bit i stands for waypoint i, so waypoint indices must stay below the bit
                    // width of int.
                    _blockedPatrolMask |= 1 << _patrolIndex;
                    int next = GuildGuardPatrolRules.NextAvailableWaypoint(_patrolIndex, _blockedPatrolMask);
                    // With no waypoint left the guard follows the anchor; if all are blocked
                    // patrol stays exhausted until SetCombatContext or ReleaseBindings, otherwise
                    // index -1 makes the next tick restart from InitialWaypoint.
                    if (next < 0)
                    {
                        _patrolExhausted = GuildGuardPatrolRules.AreAllWaypointsBlocked(_blockedPatrolMask);
                        _patrolIndex = -1;
                        _patrolTargetNeedsUpdate = false;
                        _pauseAtWaypointUntil = 0d;
                        SetFollowTarget(ai, _anchor);
                        return;
                    }
                    _patrolIndex = next;
                    SetPatrolTargetPosition();
                    SetFollowTarget(ai, _patrolTarget);
                    _bestPatrolDistance = DistanceToPatrolTarget();
                }
                else _bestPatrolDistance = remaining;
                _nextStallCheck = now + 3d;
            }
        }

        private void SetPatrolTargetPosition()
        {
            // PatrolPoint needs a non-negative index, so nothing moves while no waypoint is
            // chosen.
            if (_anchor == null || _patrolTarget == null || _patrolIndex < 0) return;
            _patrolTarget.transform.position = PatrolPoint(_patrolIndex);
            _patrolTarget.transform.rotation = _anchor.transform.rotation;
        }

        internal Vector3 PatrolPoint(int index)
        {
            // Turns forward by InitialWaypoint(index) quarter turns about Y, then into the spawn
            // frame, 5 units out; a result of 1 gives the point 5 units to the spawn pose's right.
            Vector3 localDirection = Quaternion.Euler(0f, GuildGuardPatrolRules.InitialWaypoint(index) * 90f, 0f) * Vector3.forward;
            return _anchorPosition + _anchorRotation * localDirection * 5f;
        }

        private float DistanceToPatrolTarget()
        {
            // Returns 0 with no patrol target, and that 0 then becomes the stall baseline.
            if (_patrolTarget == null) return 0f;
            Vector3 offset = _patrolTarget.transform.position - transform.position; offset.y = 0f;
            return offset.magnitude;
        }

        private static void SetFollowTarget(MonsterAI ai, GameObject target)
        {
            // Calls SetFollowTarget only when the target changes, and never with null.
            if (ai != null && target != null && ai.GetFollowTarget() != target) ai.SetFollowTarget(target);
        }

        /// <summary>Points the follow target at the current patrol waypoint, or the anchor once patrol is exhausted.</summary>
        private void SetGuardContext(NpcContext context)
        {
            // GuildGuardLife presentation is cleared even when the AI or anchor is missing.
            _life?.ClearPresentation();
            if (context.Ai == null || _anchor == null) return;
            GameObject target = _patrolExhausted ? _anchor : _patrolTarget;
            SetFollowTarget(context.Ai, target);
        }

        /// <summary>Clears peaceful context before vanilla combat owns target selection and movement.</summary>
        private void SetCombatContext(NpcContext context)
        {
            _life?.ResetCalm();
            _life?.ClearPresentation();
            // Exhausted patrol is reset so patrol starts over from InitialWaypoint once combat
            // ends.
            if (_patrolExhausted) { _patrolExhausted = false; _blockedPatrolMask = 0; _patrolIndex = -1; _patrolTargetNeedsUpdate = false; _pauseAtWaypointUntil = 0d; }
            // Clearing the follow target leaves the AI following no patrol helper during combat.
            if (context.Ai != null && context.Ai.GetFollowTarget() != null) context.Ai.SetFollowTarget(null);
        }

        /// <summary>Restores patrol context without clearing an unrelated vanilla target.</summary>
        private void ExitCombatContext(NpcContext context)
        {
            _life?.ResetCalm();
            // Motor state and the coordinator assignment are released and the AI target cleared,
            // so the next state starts with no combat target.
            _motor.Reset(null);
            GuildGuardCombatCoordinator.ReleaseAssignment(this);
            if (context != null) GuildGuardFields.ClearTarget(context.Ai);
        }

        internal int InstanceId => _ai != null ? _ai.GetInstanceID() : 0;
        internal Character GuardCharacter => _character;
        internal MonsterAI GuardAi => _ai;
        private bool IsOutsideReturnLeash(NpcContext context)
        {
            // The squared distance from the anchor and the current Returning flag both go to
            // GuildGuardPatrolRules.ShouldReturn.
            if (context == null || context.Character == null || _anchor == null) return false;
            return GuildGuardPatrolRules.ShouldReturn((context.Character.transform.position - _anchor.transform.position).sqrMagnitude,
                _returnProvider != null && _returnProvider.Returning);
        }

        private void ReturnToAnchor(NpcContext context)
        {
            // ReturnIntentState calls this on Enter and on every Drive, so a target picked up on
            // the way back is dropped again.
            _life?.ResetCalm();
            if (context == null || context.Ai == null || _anchor == null) return;
            GuildGuardFields.ClearTarget(context.Ai);
            SetFollowTarget(context.Ai, _anchor);
        }

        /// <summary>
        /// Priority 100 ranks below the forced return at 110 and above guarding at 20;
        /// MinCommitSeconds reports 0.8 s through INpcIntentCommitment.
        /// </summary>
        private sealed class CombatIntentProvider : INpcIntentProvider, INpcIntentSensor, INpcIntentCommitment
        {
            private readonly GuildGuardIntentBinding _owner;
            private float _nextSupportScan;
            private bool _needsSupportCached;
            internal CombatIntentProvider(GuildGuardIntentBinding owner) { _owner = owner; }
            public NpcIntentKind Kind { get { return NpcIntentKind.Combat; } }
            public int Priority { get { return 100; } }
            public float MinCommitSeconds { get { return 0.8f; } }
            public void Sense(NpcContext context)
            {
                // The spell caster is reconfigured on each sense, but NeedsSupport is polled at
                // most every 0.3 s.
                if (_owner._spellCaster == null) { _needsSupportCached = false; return; }
                _owner._spellCaster.Configure(0L, 0, false, captain: true);
                if (Time.time >= _nextSupportScan)
                {
                    _nextSupportScan = Time.time + 0.3f;
                    _needsSupportCached = _owner._spellCaster.NeedsSupport();
                }
            }
            public bool CanExecute(NpcContext context)
            {
                if (context == null || context.Character == null || context.Character.IsDead() || context.Ai == null) return false;
                // The cached support need lets a captain enter combat to cast support spells even
                // with no enemy target.
                if (_owner._spellCaster != null && _needsSupportCached) return true;
                Character current = context.Ai.GetTargetCreature();
                Character assigned;
                // Otherwise GuildGuardCombatRules.HasCombatTarget decides from whether an
                // assignment exists, whether it is non-null and whether the current AI target is
                // engageable.
                return GuildGuardCombatRules.HasCombatTarget(GuildGuardCombatCoordinator.TryGetAssignedTarget(_owner, out assigned), assigned != null, _owner.CanEngage(current));
            }
            public bool CanContinue(NpcContext context) { return CanExecute(context); }
            public INpcState CreateState(NpcContext context) { return new CombatIntentState(_owner); }
        }

        private sealed class GuardIntentProvider : INpcIntentProvider
        {
            private readonly GuildGuardIntentBinding _owner;
            internal GuardIntentProvider(GuildGuardIntentBinding owner) { _owner = owner; }
            public NpcIntentKind Kind { get { return NpcIntentKind.FollowOrPatrol; } }
            public int Priority { get { return 20; } }
            public bool CanExecute(NpcContext context)
            {
                // Guarding runs at priority 20 and gives way whenever a GuildGuardLife exists and
                // reports Ready.
                return context != null && context.Character != null && !context.Character.IsDead() && context.Ai != null &&
                    (_owner._life == null || !_owner._life.Ready);
            }
            public INpcState CreateState(NpcContext context) { return new GuardIntentState(_owner); }
        }

        private sealed class CombatIntentState : INpcControlledState
        {
            private readonly GuildGuardIntentBinding _owner;
            internal CombatIntentState(GuildGuardIntentBinding owner) { _owner = owner; }
            public NpcIntentKind Kind { get { return NpcIntentKind.Combat; } }
            public void Enter(NpcContext context) { _owner.SetCombatContext(context); }
            /// <summary>
            /// Update returns true when Drive left control to vanilla MonsterAI.
            /// </summary>
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }

            /// <summary>Drives spells, techniques and weapon-range melee or bow combat, falling back to vanilla.</summary>
            public NpcControlMode Drive(NpcContext context, float dt)
            {
                // Each step returning Owned ends the frame; order is assignment, captain spells,
                // techniques, ally-aware strafing, survival, human melee, then pursuit.
                _owner.ApplyAssignedTarget(context);
                _owner._spellCaster?.Configure(0L, 0, false, captain: true);
                Character target = context.Ai.GetTargetCreature();
                if (_owner._spellCaster != null && _owner._spellCaster.Tick(target, GuildGuardMagicWorld.Stage(), false, dt))
                    return NpcControlMode.Owned;
                if (_owner.TickTechnique(target, dt) || _owner.HoldFireForAlly(target)) return NpcControlMode.Owned;
                var body = _owner._character as Humanoid;
                ItemDrop.ItemData weaponData = body != null ? body.GetCurrentWeapon() : null;
                // Range is the weapon's AI attack range floored at 1.5, or 2 with no weapon; 0.8
                // becomes 1.5 and 3 stays 3.
                float aiRange = weaponData != null && weaponData.m_shared != null ? Mathf.Max(1.5f, weaponData.m_shared.m_aiAttackRange) : 2f;
                NpcMeleeTuning tuning = GuildGuardCombatRules.Tuning(_owner._role == NpcCombatantRole.Ranged, aiRange);
                // Survival movement is given the stored spawn position rather than the anchor
                // object.
                if (_owner._motor.TickSurvival(context.Ai, _owner._character, target, dt, tuning, true, _owner._anchorPosition)) return NpcControlMode.Owned;
                if (_owner._humanMelee.Tick(_owner._motor, context.Ai, body, target, dt, ref tuning, _owner._role != NpcCombatantRole.Ranged)) return NpcControlMode.Owned;
                if (_owner._motor.TickPursuit(_owner._character, target, tuning)) return NpcControlMode.Owned;
                // When pursuit gives up, the target is dropped and the motor reset so the next
                // frame starts without that target.
                if (_owner._motor.PursuingGaveUp)
                {
                    GuildGuardFields.ClearTarget(context.Ai);
                    _owner._motor.Reset(null);
                }
                return NpcControlMode.Vanilla;
            }
            public void Exit(NpcContext context)
            {
                // Melee is reset and both casters cancelled before the shared exit clears the
                // assignment and target.
                _owner._humanMelee.Reset(_owner._motor, _owner._character);
                _owner._spellCaster?.Cancel();
                _owner._techniqueUser?.Cancel();
                _owner.ExitCombatContext(context);
            }
        }

        private sealed class GuardIntentState : INpcControlledState
        {
            private readonly GuildGuardIntentBinding _owner;
            internal GuardIntentState(GuildGuardIntentBinding owner) { _owner = owner; }
            public NpcIntentKind Kind { get { return NpcIntentKind.FollowOrPatrol; } }
            public void Enter(NpcContext context) { _owner.SetGuardContext(context); }
            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }
            public NpcControlMode Drive(NpcContext context, float dt)
            {
                // MaintainGuard only adjusts targets and the follow target; vanilla MonsterAI
                // always does the moving here.
                _owner.MaintainGuard(context);
                return NpcControlMode.Vanilla;
            }
            public void Exit(NpcContext context) { }
        }

        private sealed class ReturnIntentProvider : INpcIntentProvider
        {
            private readonly GuildGuardIntentBinding _owner;
            internal ReturnIntentProvider(GuildGuardIntentBinding owner) { _owner = owner; }
            internal bool Returning { get; set; }
            public NpcIntentKind Kind { get { return NpcIntentKind.ForcedReturn; } }
            /// <summary>
            /// At 110 this outranks combat, so leaving the leash interrupts fighting; Returning is
            /// set and cleared only by ReturnIntentState.
            /// </summary>
            public int Priority { get { return 110; } }
            public bool CanExecute(NpcContext context) { return _owner.IsOutsideReturnLeash(context); }
            public INpcState CreateState(NpcContext context) { return new ReturnIntentState(_owner); }
        }

        private sealed class ReturnIntentState : INpcControlledState
        {
            private readonly GuildGuardIntentBinding _owner;
            internal ReturnIntentState(GuildGuardIntentBinding owner) { _owner = owner; }
            public NpcIntentKind Kind { get { return NpcIntentKind.ForcedReturn; } }

            public void Enter(NpcContext context)
            {
                // Setting Returning blocks new coordinator assignments through
                // CanReceiveCombatAssignment while the current one is released.
                _owner._returnProvider.Returning = true;
                GuildGuardCombatCoordinator.ReleaseAssignment(_owner);
                _owner._life?.ClearPresentation();
                _owner.ReturnToAnchor(context);
            }

            public bool Update(NpcContext context, float dt) { return NpcControlRules.AllowsVanilla(Drive(context, dt)); }

            public NpcControlMode Drive(NpcContext context, float dt)
            {
                _owner.ReturnToAnchor(context);
                // Without a MoveTo delegate, vanilla MonsterAI walks the guard by following the
                // anchor; otherwise MoveTo steers to within 1.5 units and this state owns control.
                if (GuildGuardLifeNavigation.MoveTo == null) return NpcControlMode.Vanilla;
                GuildGuardLifeNavigation.MoveTo(context.Ai, dt, _owner.GuardAnchor, 1.5f, true);
                return NpcControlMode.Owned;
            }

            /// <summary>
            /// Clearing Returning on exit lets the guard receive coordinator assignments again.
            /// </summary>
            public void Exit(NpcContext context) { _owner._returnProvider.Returning = false; }
        }
    }
}
