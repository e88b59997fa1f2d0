/*
 * Holds a character in place while any suspension source is active, and runs a chronosphere
 * slowdown that ends in a full hold. Tick first advances the chronosphere state: the entry time
 * shared through the ZDO, the freeze fraction, animator speed, trail and aura. It then sets the
 * Chronosphere source once the freeze reaches 1. Set keeps the sources in a bitmask. A nonzero
 * mask disables the animator and, on the owner, freezes the rigidbody; an empty mask restores
 * both. A static table keyed by instance ID answers time-scale and hold queries for any character.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Net;
using PRIRONOR.Magic.Presentation.Gravity;
using UnityEngine;
namespace PRIRONOR.Magic.Execution
{
    internal sealed class CharacterSuspension : MonoBehaviour, IMovementOperation
    {
        /// <summary>
        /// Maps a character's instance ID to its component, so the static queries need no
        /// GetComponent call. Entries are added in Awake and removed only in OnDestroy.
        /// </summary>
        private static readonly Dictionary<int, CharacterSuspension> ChronoActors = new Dictionary<int, CharacterSuspension>();
        /// <summary>
        /// ZDO key for the stamped chronosphere entry time. Peers read it so their freeze progress
        /// matches the owner's, and zero means the character is not inside.
        /// </summary>
        private static readonly int EntryKey = "MT_Magic_ChronoEntry_v1".GetStableHashCode();
        private ZNetView _chronoView;
        private double _chronoEntry;
        private bool _chronoInside;
        private bool _chronoWasOwner;
        private bool _chronoSpeedOwned;
        private float _chronoFreeze;
        private float _chronoOriginalSpeed;
        private int _chronoId;
        private TemporalEchoTrail _chronoTrail;
        private ChronoStasisVisual _chronoAura;
        private Character _actor;
        private Rigidbody _body;
        private Animator _animator;
        /// <summary>
        /// Bitmask of active SuspensionSource flags; any nonzero value keeps the character
        /// suspended.
        /// </summary>
        private SuspensionSource _sources;
        private RigidbodyConstraints _constraints;
        private Vector3 _velocity;
        private Vector3 _angularVelocity;
        private bool _bodyLocked;
        private bool _animationLocked;
        private bool _animationEnabled;
        /// <summary>
        /// True only when the Chronosphere was the sole source at lock time, so the saved velocity
        /// is given back on unlock. Activating any other source clears it.
        /// </summary>
        private bool _resumeVelocity;
        private IMovementToken _movement;

        private void InitializeChrono()
        {
            _chronoId = _actor.GetInstanceID();
            ChronoActors[_chronoId] = this;
            _chronoView = GetComponent<ZNetView>();
        }

        internal static float ChronoTimeScale(Character actor)
        {
            // Returns 1 outside the chronosphere; inside it returns the remaining speed fraction,
            // e.g. a freeze of 0.25 gives 0.75.
            return actor != null && ChronoActors.TryGetValue(actor.GetInstanceID(), out CharacterSuspension state) && state._chronoInside ? 1f - state._chronoFreeze : 1f;
        }

        internal static bool FrozenByChrono(Character actor)
        {
            // A dead character is never reported as frozen, even if its Chronosphere flag is still
            // set.
            return actor != null && !actor.IsDead() && ChronoActors.TryGetValue(actor.GetInstanceID(), out CharacterSuspension state) && state.ChronoHeld;
        }

        private void UpdateChrono()
        {
            // Not being affected resets all chrono state; ResetChrono returns at once if the
            // character was not inside.
            if (!ChronosphereRpc.Affects(_actor, out double end))
            {
                ResetChrono();
                return;
            }

            double now = ChronosphereRpc.Now;
            bool owner = _actor.IsOwner();
            // Without a valid view there is no ZDO, and oldEnd stays 0, so no stored entry is
            // reused.
            ZDO zdo = _chronoView != null && _chronoView.IsValid() ? _chronoView.GetZDO() : null;
            double oldEnd = zdo != null ? ChronosphereRules.EndTime(zdo.GetLong(EntryKey, 0L)) : 0d;
            // The stored stamp is reused only if its decoded time is in the past by at most 30
            // seconds. E.g. at now 100, a decoded 85 qualifies and a decoded 60 does not.
            bool residualSnapshot = oldEnd > 0d && oldEnd <= now && (now - oldEnd) <= 30d;
            if (!_chronoInside)
            {
                _chronoInside = true;
                // On entry, a recent stored time lets progress continue instead of restarting from
                // now; only the owner writes it back.
                _chronoEntry = residualSnapshot ? oldEnd : now;
                if (owner && zdo != null)
                    zdo.Set(EntryKey, ChronosphereRules.Stamp(_chronoEntry));
                GameObject visual = _actor.GetVisual();
                if (_animator == null && visual != null)
                    _animator = visual.GetComponentInChildren<Animator>();
                if (_animator != null)
                {
                    // Saves the animator speed so ResetChrono can restore it; _chronoSpeedOwned
                    // marks that this component scaled it.
                    _chronoOriginalSpeed = _animator.speed;
                    _chronoSpeedOwned = true;
                }
                _chronoTrail = TemporalEchoTrail.Create(_actor);
                _chronoAura = ChronoStasisVisual.Create(_actor);
            }
            else if (!owner && residualSnapshot)
            {
                // Non-owners adopt the owner's published entry time, so their freeze fraction
                // follows the owner's.
                _chronoEntry = oldEnd;
            }
            // When this peer gains ownership while inside, it publishes its entry time for the
            // other peers.
            if (owner && !_chronoWasOwner && zdo != null)
                zdo.Set(EntryKey, ChronosphereRules.Stamp(_chronoEntry));
            _chronoWasOwner = owner;
            _chronoFreeze = ChronosphereRules.FreezeFraction(now, _chronoEntry, end);
            if (_chronoSpeedOwned && _animator != null)
                _animator.speed = _chronoOriginalSpeed * (1f - _chronoFreeze);
            _chronoTrail?.Step(_chronoFreeze);
            _chronoAura?.Step(_chronoFreeze);
        }

        private void ResetChrono()
        {
            if (!_chronoInside)
                return;
            _chronoInside = false;
            _chronoFreeze = 0f;
            _chronoEntry = 0d;
            _chronoWasOwner = false;
            if (_chronoSpeedOwned && _animator != null)
                _animator.speed = _chronoOriginalSpeed;
            _chronoSpeedOwned = false;
            if (_chronoTrail != null)
                Destroy(_chronoTrail.gameObject);
            _chronoTrail = null;
            if (_chronoAura != null)
                _chronoAura.Stop();
            _chronoAura = null;
            // Only the owner clears the shared entry key.
            if (_actor != null && _actor.IsOwner() && _chronoView != null && _chronoView.IsValid())
                _chronoView.GetZDO().Set(EntryKey, 0L);
        }

        private void RemoveChrono()
        {
            ChronoActors.Remove(_chronoId);
        }

        internal bool ChronoHeld
        {
            get { return (_sources & SuspensionSource.Chronosphere) != 0; }
        }

        private void Awake()
        {
            _actor = GetComponent<Character>();
            _body = GetComponent<Rigidbody>();
            _actor.m_onDeath += Clear;
            InitializeChrono();
        }

        internal static void Set(Character actor, SuspensionSource source, bool active)
        {
            if (actor == null)
                return;
            CharacterSuspension state = actor.GetComponent<CharacterSuspension>();
            if (state == null)
                return;
            state.Set(source, active);
        }

        private void Set(SuspensionSource source, bool active)
        {
            // Records the hold state before the change, so the start of a chrono hold can be
            // detected below.
            bool previousChrono = ChronoHeld;
            if (active)
                _sources |= source;
            else
                _sources &= ~source;
            // Any non-chronosphere source cancels giving back the pre-lock velocity.
            if (active && source != SuspensionSource.Chronosphere)
                _resumeVelocity = false;
            // An empty mask fully unlocks and returns before Sync.
            if (_sources == 0)
            {
                Unlock();
                return;
            }
            // Only the local player starts a movement operation, and only on the transition into a
            // chrono hold; the token is kept in _movement.
            if (ChronoHeld && !previousChrono && _actor == Player.m_localPlayer && PRIRONOR.Foundation.Kernel.MTFoundationPlugin.TryGetMovement(out IMovementService service))
                service.TryStart(new MovementRequest(this, int.MaxValue), out _movement);
            // Other sources can keep the character suspended, but without a chrono hold the
            // movement token is released.
            if (!ChronoHeld)
            {
                _movement?.Dispose();
                _movement = null;
            }
            Sync();
        }

        internal void Tick()
        {
            UpdateChrono();
            // UpdateChrono must run first, so the Chronosphere source is set from this frame's
            // freeze and is held only at a freeze of 1 or more.
            Set(SuspensionSource.Chronosphere, _chronoInside && _chronoFreeze >= 1f);
        }

        private void Sync()
        {
            if (_actor == null || _actor.IsDead())
            {
                Clear();
                return;
            }
            // The animator is disabled once per lock, and its previous enabled state is saved for
            // Unlock.
            if (!_animationLocked)
            {
                var visual = _actor.GetVisual();
                if (visual != null)
                    _animator = visual.GetComponentInChildren<Animator>();
                if (_animator != null)
                {
                    _animationEnabled = _animator.enabled;
                    _animator.enabled = false;
                    _animationLocked = true;
                }
            }
            // Only the owner freezes the rigidbody; on other peers any earlier body lock is
            // released.
            if (!_actor.IsOwner())
            {
                UnlockBody();
                return;
            }
            // The body is captured only once per lock, so the saved constraints and velocities are
            // not overwritten with frozen values.
            if (_bodyLocked || _body == null)
                return;
            _constraints = _body.constraints;
            _resumeVelocity = _sources == SuspensionSource.Chronosphere;
            _velocity = _body.linearVelocity;
            _angularVelocity = _body.angularVelocity;
            if (!_body.isKinematic)
            {
                _body.linearVelocity = Vector3.zero;
                _body.angularVelocity = Vector3.zero;
            }
            _body.constraints = RigidbodyConstraints.FreezeAll;
            _bodyLocked = true;
            _actor.SetMoveDir(Vector3.zero);
        }

        private void UnlockBody()
        {
            if (!_bodyLocked)
                return;
            if (_body != null)
            {
                // Constraints are restored only if they are still FreezeAll, which keeps any
                // constraints set by other code during the lock.
                if (_body.constraints == RigidbodyConstraints.FreezeAll)
                    _body.constraints = _constraints;
                if (_resumeVelocity && !_body.isKinematic && _actor != null && !_actor.IsDead() && _actor.IsOwner())
                {
                    _body.linearVelocity = _velocity;
                    _body.angularVelocity = _angularVelocity;
                }
            }
            _bodyLocked = false;
        }

        private void Unlock()
        {
            UnlockBody();
            if (_animationLocked && _animator != null)
                _animator.enabled = _animationEnabled;
            _animationLocked = false;
            _movement?.Dispose();
            _movement = null;
        }

        public bool Step(float deltaTime)
        {
            // Keeps the movement operation running while both the chrono hold and the
            // chronosphere's own hold on the actor last.
            return ChronoHeld && ChronosphereRpc.Holds(_actor);
        }

        public void Stop(MovementStopReason reason)
        {
            // The movement service has ended the operation, so only the reference is dropped,
            // without disposing it.
            _movement = null;
        }

        private void Clear()
        {
            // Chrono state is reset before the sources are cleared and the character is unlocked.
            ResetChrono();
            _sources = 0;
            Unlock();
        }

        private void OnDisable()
        {
            Clear();
        }

        private void OnDestroy()
        {
            // Destruction also removes the static table entry and unsubscribes from the death
            // event.
            Clear();
            RemoveChrono();
            if (_actor != null)
                _actor.m_onDeath -= Clear;
        }
    }
}
