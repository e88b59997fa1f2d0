/*
 * Runs a guard's idle life as a priority-10 idle intent. Once the patrol rules let it yield and
 * the context has authority, Update plans a goal (sleep, fire, seat, chat or patrol), walks to
 * that goal's spot, then holds it for up to 30 seconds. A static roster lets guards pick chat
 * partners and share out sleep turns among neighbours whose anchors lie within 10 m. A static
 * reservation book keeps two guards from claiming the same fire, chair point or guard. EndGoal is
 * the single teardown path: it releases leases, seats and partners and sets the next plan's delay.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Guild.Guards
{
    /// <summary>
    /// Low-priority idle intent driving a guard's daily life: patrolling,
    /// resting by fires, sitting, chatting and sleeping by turn.
    /// </summary>
    internal sealed class GuildGuardLife : INpcIntentProvider, INpcControlledState, IDisposable
    {
        /// <summary>
        /// Holds every constructed instance until Dispose and is shared by all guards; FindPartner
        /// and SleepTurn scan it linearly.
        /// </summary>
        private static readonly List<GuildGuardLife> Roster =
            new List<GuildGuardLife>(64);
        /// <summary>
        /// Shared by all guards; leases on fires, chair attach points and guards come from here,
        /// and EndGoal releases them.
        /// </summary>
        private static readonly GuildGuardReservationBook Reservations =
            new GuildGuardReservationBook();

        private readonly GuildGuardIntentBinding _owner;
        private readonly ZSyncAnimation _animation;
        private readonly GuildGuardLifeAttachment _attachment;
        private readonly ZNetView _view;
        /// <summary>
        /// Fixed at construction. It is false when either reflected BaseAI method could not be
        /// bound, which keeps Ready false so this intent never executes.
        /// </summary>
        private readonly bool _navigationReady;
        /// <summary>
        /// Scan buffer for Plan; a scan that fills all 96 slots is treated as possibly truncated
        /// and ignored.
        /// </summary>
        private readonly Collider[] _near = new Collider[96];
        private GuildGuardLifeGoal _goal;
        /// <summary>
        /// Lease on the fire, chair point or chat partner; _selfLease below covers this guard
        /// itself during sleep or chat.
        /// </summary>
        private GuildGuardReservationBook.Lease? _resourceLease;
        private GuildGuardReservationBook.Lease? _selfLease;
        private Transform _resource;
        private Fireplace _fire;
        private Chair _chair;
        private GuildGuardLife _partner;
        private Vector3 _spot;
        private Vector3 _look;
        private bool _arrived;
        private bool _resourceRequired;
        /// <summary>
        /// Closest distance reached on the current walk, with -1 meaning none yet; Begin resets it,
        /// and stuck detection compares against it.
        /// </summary>
        private float _best = -1f;
        /// <summary>
        /// Time from which CanYieldToIdle may let idling start; ResetCalm sets it 12 s ahead.
        /// </summary>
        private double _availableAt;
        private double _finishAt;
        private double _stuckAt;
        private double _nextGesture;
        private double _nextPlan;
        /// <summary>
        /// Seeded from the owner's instance id and advanced on every Choose call; it also feeds the
        /// patrol waypoint choice.
        /// </summary>
        private int _sequence;
        /// <summary>
        /// Shift number recorded when sleep began; ValidGoal drops sleep once SleepTurn reports a
        /// different shift.
        /// </summary>
        private long _sleepShift;
        private double _nextValidation;
        private bool _valid;
        private double _activityStarted;
        /// <summary>
        /// Animator bool held true while seated or resting; ClearPresentation turns it off and
        /// EndGoal forgets it.
        /// </summary>
        private string _pose;

        internal GuildGuardLife(GuildGuardIntentBinding owner)
        {
            _owner = owner;
            _animation = owner.GetComponent<ZSyncAnimation>();
            _view = owner.GetComponent<ZNetView>();
            // Both reflected delegates must exist; otherwise only a warning is logged and the
            // guard keeps patrolling without idle life.
            _navigationReady = GuildGuardLifeNavigation.MoveTo != null && GuildGuardLifeNavigation.HavePath != null;
            if (!_navigationReady)
                Debug.LogWarning("PRIRONOR Guild daily life navigation is unavailable; guard patrol remains active.");
            _attachment = new GuildGuardLifeAttachment(owner.GuardCharacter);
            _sequence = owner.InstanceId;
            // A new guard waits through the 12 s calm delay before idle life can take over.
            ResetCalm();
            Roster.Add(this);
        }

        public NpcIntentKind Kind => NpcIntentKind.Idle;
        public int Priority => 10;
        internal bool Ready => _navigationReady &&
            GuildGuardPatrolRules.CanYieldToIdle(Time.timeAsDouble, _availableAt);

        public bool CanExecute(NpcContext context) => Ready &&
            context.HasAuthority && _owner.GuardCharacter != null &&
            !_owner.GuardCharacter.IsDead();

        /// <summary>
        /// The provider is its own state, so goal fields, leases and cooldowns carry over between
        /// activations.
        /// </summary>
        public INpcState CreateState(NpcContext context) => this;
        public void Enter(NpcContext context)
        {
            ClearPresentation();
            // Drops any follow target so it does not stay set while idle goals steer the guard.
            context.Ai.SetFollowTarget(null);
        }

        internal void ResetCalm() => _availableAt = Time.timeAsDouble + 12d;

        public NpcControlMode Drive(NpcContext context, float dt) =>
            NpcControlRules.FromUpdateReturn(Update(context, dt));

        public bool Update(NpcContext context, float dt)
        {
            double now = Time.timeAsDouble;
            // Goal validity is checked at most every 0.25 s; between checks the cached _valid is
            // reused.
            if (now >= _nextValidation)
            {
                _valid = ValidGoal();
                _nextValidation = now + 0.25d;
                // After 12 s at a spot, a guard whose sleep turn has come, and whose goal the
                // rules let sleep replace, ends the activity with no cooldown and replans at once,
                // where sleep is tried first.
                if (_arrived && now - _activityStarted >= 12d &&
                    GuildGuardLifeRules.ShouldReplace(_goal, GuildGuardLifeGoal.Sleep) &&
                    SleepTurn(out long shift))
                {
                    EndGoal(0d);
                    Plan(now);
                }
            }
            // An invalid goal ends with a 3 s cooldown before the next plan.
            if (_goal != GuildGuardLifeGoal.None && !_valid) EndGoal(3d);
            if (_goal == GuildGuardLifeGoal.None)
            {
                // Planning is throttled by _nextPlan; if it still yields no goal, the guard stands
                // still.
                if (now >= _nextPlan) Plan(now);
                if (_goal == GuildGuardLifeGoal.None)
                {
                    context.Character.SetMoveDir(Vector3.zero);
                    return false;
                }
            }

            // While at the spot, the guard stays seated if attached and stays motionless. It faces
            // its partner when chatting, or the look point otherwise, until _finishAt passes.
            if (_arrived)
            {
                if (now >= _finishAt)
                {
                    EndGoal(1d);
                    return false;
                }
                if (_attachment.Attached) _attachment.Hold();
                context.Character.SetMoveDir(Vector3.zero);
                Face(_partner != null ? _partner._owner.transform.position : _look);
                // Chatting guards shrug at most once every 8 s.
                if (_goal == GuildGuardLifeGoal.Chat && now >= _nextGesture)
                {
                    if (_animation != null) _animation.SetTrigger("emote_shrug");
                    _nextGesture = now + 8d;
                }
                return false;
            }

            // Without the MoveTo delegate, the goal is dropped for 20 s.
            if (GuildGuardLifeNavigation.MoveTo == null)
            {
                EndGoal(20d);
                return true;
            }
            // Walks without running and stops 0.6 m out; the arrival check below accepts up to 0.8
            // m, a little looser than the MoveTo radius.
            GuildGuardLifeNavigation.MoveTo(context.Ai, dt, _spot, 0.6f, false);
            float distance = Vector3.Distance(context.CurrentPosition, _spot);
            if (distance <= 0.8f)
            {
                _arrived = true;
                _activityStarted = now;
                // Each activity lasts at most 30 s from arrival, then ends with a 1 s cooldown.
                _finishAt = now + 30d;
                context.Character.SetMoveDir(Vector3.zero);
                Face(_look);
                // The weapon is sheathed only for activities the leisure rules mark; EndGoal calls
                // EnsureDrawn again when it may change the guard.
                if (NpcLeisureRules.PutsWeaponAway(GuildGuardLifeRules.Activity(_goal)))
                    NpcWeaponReadiness.Sheathe(context.Character as Humanoid);
                // Seat attaches to the chair and holds the chair's own attach animation, or
                // attach_chair if it names none. Sleep holds emote_rest, while fire only sends a
                // one-off emote_challenge trigger, so patrol, chat and fire leave _pose null.
                if (_goal == GuildGuardLifeGoal.Seat && _chair != null)
                {
                    _attachment.Attach(_chair);
                    _pose = string.IsNullOrEmpty(_chair.m_attachAnimation)
                        ? "attach_chair" : _chair.m_attachAnimation;
                }
                else if (_goal == GuildGuardLifeGoal.Sleep) _pose = "emote_rest";
                else if (_goal == GuildGuardLifeGoal.Fire && _animation != null)
                    _animation.SetTrigger("emote_challenge");
                if (_pose != null && _animation != null) _animation.SetBool(_pose, true);
                return false;
            }

            // Stuck detection: progress per HasProgress restarts a 6 s window. For example, with
            // no progress since time 100, the goal ends at 106 with a 20 s cooldown.
            if (GuildGuardLifeRules.HasProgress(_best, distance))
            {
                _best = distance;
                _stuckAt = now;
            }
            else if (now - _stuckAt >= 6d)
                EndGoal(20d);
            return false;
        }

        private void Plan(double now)
        {
            // Set first so a plan that produces nothing is retried 3 s later; an EndGoal inside
            // Begin overrides this with its own cooldown.
            _nextPlan = now + 3d;
            // Sleep wins over every other goal: the guard rests at its anchor facing forward. If
            // this guard is already reserved, it simply waits for the next plan.
            if (SleepTurn(out long sleepShift))
            {
                _sleepShift = sleepShift;
                _selfLease = Reservations.TryReserve(this);
                if (_selfLease.HasValue)
                    Begin(GuildGuardLifeGoal.Sleep, _owner.GuardAnchor,
                        _owner.GuardAnchor + _owner.transform.forward, now);
                return;
            }
            // Looks for fires and chairs within 18 m of the anchor, not of the guard's current
            // position.
            int found = Physics.OverlapSphereNonAlloc(_owner.GuardAnchor, 18f, _near);
            Fireplace fire = null;
            Chair chair = null;
            // A full buffer may have dropped colliders, so that scan is ignored and neither a fire
            // nor a chair is found.
            if (found < _near.Length)
                for (int i = 0; i < found; i++)
                {
                    Collider collider = _near[i];
                    if (collider == null) continue;
                    Fireplace candidateFire = collider.GetComponentInParent<Fireplace>();
                    // A fire counts only if this peer owns it (or it has no ZNetView), it is
                    // burning and it is unreserved; the last match in the scan wins. Chairs follow
                    // the same pattern, plus attach-point, not-in-ship and not-in-use checks.
                    if (candidateFire != null && OwnsResource(candidateFire) &&
                        candidateFire.IsBurning() && Reservations.IsFree(candidateFire.transform))
                        fire = candidateFire;
                    Chair candidateChair = collider.GetComponentInParent<Chair>();
                    if (candidateChair != null && OwnsResource(candidateChair) &&
                        candidateChair.m_attachPoint != null && !candidateChair.m_inShip &&
                        !candidateChair.IsInUse() && Reservations.IsFree(candidateChair.m_attachPoint))
                        chair = candidateChair;
                }
            // Clears only the slots this scan filled, so the buffer keeps no collider references
            // between plans.
            Array.Clear(_near, 0, found);

            GuildGuardLife partner = FindPartner();
            GuildGuardLifeGoal chosen = GuildGuardLifeRules.Choose(_sequence++, fire != null,
                partner != null, chair != null);
            // A failed chat, or a failed fire reservation below, matches neither later branch, so
            // the guard falls through to patrol.
            if (chosen == GuildGuardLifeGoal.Chat && TryChat(partner, now)) return;
            if (chosen == GuildGuardLifeGoal.Fire)
            {
                // The fire spot is 2.5 m from the fire on the guard's side: a guard at (4,0,0) and
                // a fire at the origin give (2.5,0,0). A guard standing on the fire uses its
                // forward instead.
                Vector3 away = (_owner.transform.position - fire.transform.position).normalized;
                if (away.sqrMagnitude < 0.1f) away = _owner.transform.forward;
                Vector3 spot = fire.transform.position + away * 2.5f;
                // If Begin then finds the spot unreachable, its EndGoal releases this fresh lease
                // again.
                if (Reserve(fire.transform))
                {
                    _fire = fire;
                    Begin(chosen, spot, fire.transform.position, now);
                    return;
                }
            }
            if (chosen == GuildGuardLifeGoal.Seat && Reserve(chair.m_attachPoint))
            {
                _chair = chair;
                // The approach spot is 0.6 m in front of the attach point, and the guard looks 5 m
                // ahead along the seat's forward.
                Begin(chosen, chair.m_attachPoint.position + chair.m_attachPoint.forward * 0.6f,
                    chair.m_attachPoint.position + chair.m_attachPoint.forward * 5f, now);
                return;
            }
            // Fallback patrol walks to a waypoint picked from the already-advanced sequence and
            // looks 20 m out from the anchor in that waypoint's direction.
            int waypoint = GuildGuardPatrolRules.InitialWaypoint(_sequence);
            Vector3 patrol = _owner.PatrolPoint(waypoint);
            Vector3 outward = (patrol - _owner.GuardAnchor).normalized;
            Begin(GuildGuardLifeGoal.Patrol, patrol, _owner.GuardAnchor + outward * 20f, now);
        }

        private bool Reserve(Transform point)
        {
            // Marking the resource as required makes ValidGoal drop the goal if the object
            // disappears or this peer stops owning it.
            _resourceLease = Reservations.TryReserve(point);
            if (!_resourceLease.HasValue) return false;
            _resource = point;
            _resourceRequired = true;
            return true;
        }

        private void Begin(GuildGuardLifeGoal goal, Vector3 spot, Vector3 look, double now)
        {
            // An unreachable spot ends any goal in progress, releases leases taken for it and
            // waits 20 s.
            if (!CanReach(spot))
            {
                EndGoal(20d);
                return;
            }
            _goal = goal;
            _spot = spot;
            _look = look;
            _arrived = false;
            _best = -1f;
            _stuckAt = now;
            _valid = true;
            // Forces validation on the very next Update.
            _nextValidation = now;
        }

        private GuildGuardLife FindPartner()
        {
            for (int i = 0; i < Roster.Count; i++)
            {
                GuildGuardLife other = Roster[i];
                // A partner must accept combat assignment, be ready, be in a state the rules allow
                // to chat and have no partner. Its anchor must lie within 10 m (100 is 10 squared)
                // and it must stand within 8 m (64 is 8 squared). Neither guard may be reserved,
                // and the first match in roster order wins.
                if (other == this || !other._owner.CanReceiveCombatAssignment ||
                    !other.Ready || !GuildGuardLifeRules.CanAcceptChat(other._goal, other._arrived,
                    Time.timeAsDouble - other._activityStarted))
                    continue;
                if (other._partner != null) continue;
                if ((other._owner.GuardAnchor - _owner.GuardAnchor).sqrMagnitude > 100f) continue;
                if ((other._owner.transform.position - _owner.transform.position).sqrMagnitude > 64f)
                    continue;
                if (!Reservations.IsFree(other) || !Reservations.IsFree(this)) continue;
                return other;
            }
            return null;
        }

        private bool TryChat(GuildGuardLife partner, double now)
        {
            // A partner already holding a combat target is refused.
            if (partner == null || partner._owner.GuardAi.GetTargetCreature() != null) return false;
            // The initiator holds both leases, one on itself and one on the partner. If either
            // fails, or the chat spot is unreachable, both are released and nothing changes.
            _selfLease = Reservations.TryReserve(this);
            _resourceLease = Reservations.TryReserve(partner);
            if (!_selfLease.HasValue || !_resourceLease.HasValue)
            {
                _selfLease?.Dispose();
                _resourceLease?.Dispose();
                _selfLease = _resourceLease = null;
                return false;
            }
            Vector3 spot = partner._owner.transform.position;
            // The chat spot is 1.8 m from the partner, measured horizontally toward this guard,
            // falling back to the partner's forward when the two overlap.
            Vector3 friendSide = _owner.transform.position - spot;
            friendSide.y = 0f;
            if (friendSide.sqrMagnitude < 0.1f) friendSide = partner._owner.transform.forward;
            if (!CanReach(spot + friendSide.normalized * 1.8f))
            {
                _selfLease?.Dispose();
                _resourceLease?.Dispose();
                _selfLease = _resourceLease = null;
                return false;
            }
            // Because links are set both ways first, a failing partner Begin also ends this
            // guard's chat through the partner's EndGoal.
            _partner = partner;
            partner._partner = this;
            Begin(GuildGuardLifeGoal.Chat, spot + friendSide.normalized * 1.8f, spot, now);
            // The partner's goal spot is where it already stands, so it arrives almost at once and
            // faces this guard's starting position.
            partner.Begin(GuildGuardLifeGoal.Chat, spot,
                _owner.transform.position, now);
            return true;
        }

        private bool ValidGoal()
        {
            // Resource goals fail when the object is destroyed or ownership moves to another peer.
            if (_resourceRequired && (_resource == null || !OwnsResource(_resource))) return false;
            if (_goal == GuildGuardLifeGoal.Fire && (_fire == null || !_fire.IsBurning()))
                return false;
            if (_goal == GuildGuardLifeGoal.Seat && (_chair == null || _chair.IsInUse()))
                return false;
            // Sleep stays valid only while it is still night, still this guard's turn, and the
            // minute-based shift has not changed.
            if (_goal == GuildGuardLifeGoal.Sleep)
                return SleepTurn(out long shift) && shift == _sleepShift;
            // Chat fails once the partner is gone, dead, unavailable for combat assignment, or has
            // a combat target.
            if (_goal == GuildGuardLifeGoal.Chat && (_partner == null ||
                _partner._owner.GuardCharacter == null || _partner._owner.GuardCharacter.IsDead() ||
                !_partner._owner.CanReceiveCombatAssignment ||
                _partner._owner.GuardAi.GetTargetCreature() != null))
                return false;
            return true;
        }

        private bool SleepTurn(out long shift)
        {
            // Shift counts whole minutes of network time, so 3725 s gives shift 62; it is set
            // before any early return.
            shift = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() / 60d) : 0L;
            // By day, or without a valid view, it is never anyone's turn.
            if (EnvMan.instance == null || !EnvMan.IsNight()) return false;
            int before = 0, count = 0;
            ZNetView self = _view;
            if (self == null || !self.IsValid()) return false;
            ZDOID id = self.GetZDO().m_uid;
            // Counts living guards with anchors within 10 m and valid views, this guard included,
            // and how many of them sort before it by ZDOID (UserID, then ID). IsSleepTurn decides
            // from those numbers and the shift.
            for (int i = 0; i < Roster.Count; i++)
            {
                GuildGuardLife other = Roster[i];
                if (other._owner.GuardCharacter == null || other._owner.GuardCharacter.IsDead() ||
                    (other._owner.GuardAnchor - _owner.GuardAnchor).sqrMagnitude > 100f)
                    continue;
                ZNetView view = other._view;
                if (view == null || !view.IsValid()) continue;
                ZDOID otherId = view.GetZDO().m_uid;
                count++;
                if (otherId.UserID < id.UserID || (otherId.UserID == id.UserID && otherId.ID < id.ID))
                    before++;
            }
            return GuildGuardLifeRules.IsSleepTurn(true, before, count, shift);
        }

        private void Face(Vector3 position)
        {
            Vector3 direction = position - _owner.transform.position;
            direction.y = 0f;
            // Only the horizontal direction is used, and points within 0.1 m are ignored so no
            // zero-length look direction is set.
            if (direction.sqrMagnitude > 0.01f)
                _owner.GuardCharacter.SetLookDir(direction.normalized, 0f);
        }

        /// <summary>
        /// A spot is reachable only within 35 m of the anchor and when the path check reports a
        /// path for the guard's AI.
        /// </summary>
        private bool CanReach(Vector3 spot) =>
            (spot - _owner.GuardAnchor).sqrMagnitude <= 35f * 35f &&
            GuildGuardLifeNavigation.HavePath != null && Pathfinding.instance != null &&
            GuildGuardLifeNavigation.HavePath(_owner.GuardAi, spot);

        private static bool OwnsResource(Component resource)
        {
            // Objects without a ZNetView count as owned; networked ones must be valid and owned by
            // this peer.
            ZNetView view = resource.GetComponentInParent<ZNetView>();
            return view == null || (view.IsValid() && view.IsOwner());
        }

        private void EndGoal(double cooldown)
        {
            _goal = GuildGuardLifeGoal.None;
            // Only when this peer owns the guard, or the guard has no view, are its position,
            // movement and weapon changed; detaching still restores gravity and collisions either
            // way.
            bool mayMutate = _view == null || (_view.IsValid() && _view.IsOwner());
            _attachment.Detach(canMove: mayMutate);
            if (mayMutate && _owner.GuardCharacter != null)
                _owner.GuardCharacter.SetMoveDir(Vector3.zero);
            if (mayMutate)
                NpcWeaponReadiness.EnsureDrawn(_owner.GuardCharacter as Humanoid);
            ClearPresentation();
            _pose = null;
            _resourceLease?.Dispose();
            _selfLease?.Dispose();
            _selfLease = _resourceLease = null;
            _resource = null;
            _fire = null;
            _chair = null;
            _resourceRequired = false;
            // The partner's back link is cleared before its goal ends, so its EndGoal sees no
            // partner and does not call back here.
            GuildGuardLife other = _partner;
            _partner = null;
            if (other != null && other._partner == this)
            {
                other._partner = null;
                other.EndGoal(3d);
            }
            _arrived = false;
            // The cooldown delays the next plan from now: 0 replans at once for sleep, 1 follows
            // finished activities, 3 follows invalid goals and exits, and 20 follows failures.
            _nextPlan = Time.timeAsDouble + cooldown;
        }

        public void Exit(NpcContext context)
        {
            // Leaving the state ends the goal and restarts the 12 s calm delay before idling can
            // resume.
            EndGoal(3d);
            ResetCalm();
        }

        internal void ClearPresentation()
        {
            // Only the owning peer touches the animator; the held pose, held items, attach_chair
            // and posture are all cleared.
            if (_view != null && (!_view.IsValid() || !_view.IsOwner())) return;
            if (_animation == null) return;
            if (_pose != null) _animation.SetBool(_pose, false);
            NpcPosture.ClearHeld(_animation);
            _animation.SetBool("attach_chair", false);
            NpcPosture.Stop(_animation);
        }

        public void Dispose()
        {
            EndGoal(3d);
            Roster.Remove(this);
            Array.Clear(_near, 0, _near.Length);
            // The shared reservation book is emptied once the last guard is gone.
            if (Roster.Count == 0) Reservations.Clear();
        }
    }

    /// <summary>Reflected access to the base AI's movement and path checks.</summary>
    internal static class GuildGuardLifeNavigation
    {
        /// <summary>
        /// Bound to BaseAI methods by name through reflection, with the AI passed as the first
        /// argument. Each stays null if the method is not found, which callers check.
        /// </summary>
        internal delegate bool MoveToDelegate(BaseAI ai, float dt, Vector3 point, float distance, bool run);
        internal static readonly MoveToDelegate MoveTo = Create();
        internal static readonly Func<BaseAI, Vector3, bool> HavePath = CreatePathCheck();

        private static Func<BaseAI, Vector3, bool> CreatePathCheck()
        {
            MethodInfo method = AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) });
            return method == null ? null : AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(method);
        }

        private static MoveToDelegate Create()
        {
            MethodInfo method = AccessTools.Method(typeof(BaseAI), "MoveTo",
                new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
            return method == null ? null : AccessTools.MethodDelegate<MoveToDelegate>(method);
        }
    }

    /// <summary>Holds a character on a chair seat while attached.</summary>
    internal sealed class GuildGuardLifeAttachment
    {
        /// <summary>
        /// Direct access to Character's m_body and m_collider fields, used to freeze the body and
        /// to suppress collisions with the chair.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, CapsuleCollider> Collider =
            AccessTools.FieldRefAccess<Character, CapsuleCollider>("m_collider");
        private readonly Character _character;
        private readonly List<Collider> _colliders = new List<Collider>(32);
        private Transform _seat;
        private Rigidbody _body;
        private bool _gravity;
        private Vector3 _standingPosition;
        internal bool Attached { get; private set; }

        internal GuildGuardLifeAttachment(Character character) { _character = character; }

        internal void Attach(Chair chair)
        {
            // Attach does nothing if already attached, so the standing position and gravity saved
            // by the first call are kept.
            if (Attached || chair == null || chair.m_attachPoint == null || _character == null) return;
            _seat = chair.m_attachPoint;
            // This standing position is put back on Detach when the guard may move.
            _standingPosition = _character.transform.position;
            _body = Body(_character);
            if (_body != null)
            {
                _gravity = _body.useGravity;
                _body.useGravity = false;
            }
            // Collects the chair's active colliders and disables their collisions with the guard's
            // capsule, so the guard can overlap the seat.
            chair.GetComponentsInChildren(false, _colliders);
            SetCollisions(true);
            Attached = true;
            Hold();
        }

        internal void Hold()
        {
            if (!Attached || _seat == null || _character == null) return;
            // Called every tick while seated, snapping to the seat's pose and zeroing velocity so
            // physics cannot drift the guard off it.
            _character.transform.SetPositionAndRotation(_seat.position, _seat.rotation);
            if (_body != null)
            {
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
        }

        internal void Detach(bool canMove)
        {
            if (!Attached) return;
            Attached = false;
            // Without movement rights the guard stays where it is, but gravity and collisions are
            // still restored and the collider list is emptied.
            if (canMove && _character != null)
                _character.transform.position = _standingPosition;
            if (_body != null) _body.useGravity = _gravity;
            SetCollisions(false);
            _seat = null;
            _body = null;
            _colliders.Clear();
        }

        private void SetCollisions(bool ignore)
        {
            if (_character == null) return;
            CapsuleCollider own = Collider(_character);
            if (own == null) return;
            for (int i = 0; i < _colliders.Count; i++)
                if (_colliders[i] != null) Physics.IgnoreCollision(own, _colliders[i], ignore);
        }
    }
}
