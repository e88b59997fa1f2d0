/*
 * Holds a rigid body in front of a player during a spell, with a lease written into the body's
 * network record so that only one grip can move it at a time. Begin writes the owner, generation
 * and expiry into the record and starts a utility spell session with Tick and Release as its
 * callbacks. Tick steers the body by setting its velocity, and it returns false to stop the hold
 * whenever a check fails. Release clears the lease only while the record still carries this grip's
 * generation, then slows the body down.
 */
using PRIRONOR.Magic.Execution.Net;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    // World lease stored on the object's ZDO. The lease identifies the
    // caster rather than relying on who owns the object.
    internal sealed class ObjectHandlingGrip : MonoBehaviour
    {
        /// <summary>
        /// These keys live in the object's record, so every peer sees the same lease; the expiry is
        /// stored in network time ticks.
        /// </summary>
        private const string LeaseOwner = "PRIRONOR.Magic.ObjectHandling.Owner";
        private const string LeaseGeneration = "PRIRONOR.Magic.ObjectHandling.Generation";
        private const string LeaseUntil = "PRIRONOR.Magic.ObjectHandling.Until";
        /// <summary>
        /// Only hits on these layers pull the hold point closer to the caster.
        /// </summary>
        private static readonly int SolidMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        /// <summary>
        /// This counter is shared by all grips, so two grips started in the same tick still get
        /// different generations.
        /// </summary>
        private static long _serial;

        private Player _caster;
        private Rigidbody _body;
        private ZNetView _view;
        private ZSyncTransform _sync;
        private Utility.UtilitySpellSession _session;
        private Vfx.ObjectHandlingVisual _visual;
        private long _generation;
        private Definitions.MagicSpellDefinition _spell;
        private Vector3 _origin;
        private bool _practiced;
        /// <summary>
        /// BlocksCollisionDamage stays true for half a second after release, while the body is
        /// still slowing down.
        /// </summary>
        private float _collisionSafeUntil;
        private bool _active;
        internal bool BlocksCollisionDamage
        {
            get { return _active || Time.time < _collisionSafeUntil; }
        }

        internal bool Begin(Player caster, Definitions.MagicSpellDefinition spell,
            Vfx.MagicCastContext context, Rigidbody body, ZNetView view,
            ZSyncTransform sync)
        {
            if (_active || ZNet.instance == null) return false;
            ZDO zdo = view.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            // Any unexpired lease refuses the grip, whichever caster holds it.
            if (zdo.GetLong(LeaseUntil, 0L) > now) return false;
            _caster = caster; _body = body; _view = view; _sync = sync;
            _spell = spell; _origin = body.position; _practiced = false;
            _generation = now + ++_serial;
            zdo.Set(LeaseOwner, caster.GetZDOID());
            zdo.Set(LeaseGeneration, _generation);
            // 220000000 ticks of 100 ns each is 22 seconds of network time.
            zdo.Set(LeaseUntil, now + 220000000L);
            _active = true;
            _session = Utility.UtilitySpellSession.Start(caster, spell, context, 20f, 4f,
                Tick, Release);
            // If the session fails to start, Release undoes the lease that was just written.
            if (_session == null) { Release(); return false; }
            _visual = Vfx.ObjectHandlingVisual.Create(caster, body);
            return true;
        }

        private bool Tick(float dt)
        {
            // The generation and owner checks fail once another grip has written its own lease,
            // and that ends this hold.
            if (!_active || _caster == null || _caster.IsDead() || _caster.IsTeleporting()
                || _body == null || _body.isKinematic
                || _view == null || !_view.IsValid() || !_view.IsOwner()
                || _view.GetZDO().GetLong(LeaseGeneration, 0L) != _generation
                || _view.GetZDO().GetZDOID(LeaseOwner) != _caster.GetZDOID())
                return false;
            // The body must stay within 12 m of the caster.
            if ((_body.position - _caster.transform.position).sqrMagnitude > 12f * 12f
                || !PrivateArea.CheckAccess(_body.position, 0f, false, false)) return false;
            // Compute intent in the caster's view.
            Vector3 from = _caster.GetCenterPoint();
            Vector3 forward = GameCamera.instance != null
                ? GameCamera.instance.transform.forward : _caster.transform.forward;
            Vector3 target = from + forward * 4f;
            if (!PrivateArea.CheckAccess(target, 0f, false, false)) return false;
            // A solid hit shortens the 4 m hold point to the hit distance minus 0.5 m, but never
            // below 0.8 m. A wall 2 m away gives 1.5 m; a wall 1 m away gives 0.8 m. Hits on the
            // held body itself are ignored.
            if (Physics.Raycast(from, forward, out RaycastHit facingHit, 4f, SolidMask,
                    QueryTriggerInteraction.Ignore)
                && facingHit.rigidbody != _body)
                target = from + forward * Mathf.Max(.8f, facingHit.distance - .5f);
            // The velocity is three times the gap, capped at 2. A 0.5 m gap gives 1.5 m/s; a 3 m
            // gap gives the cap of 2.
            Vector3 displacement = Vector3.ClampMagnitude((target - _body.worldCenterOfMass) * 3f, 2f);
            float wanted = displacement.magnitude;
            // The sweep covers one step of travel plus a 0.1 m margin, so the body stops short of
            // a surface instead of tunnelling into it.
            if (wanted > .001f && _body.SweepTest(displacement / wanted, out RaycastHit bodyHit,
                    wanted * Mathf.Max(dt, Time.fixedDeltaTime) + .1f, QueryTriggerInteraction.Ignore))
            {
                // Suppose wanted is 2 and the step is 0.02 s, so travel is 0.04 m. A hit at 0.12 m
                // accepts 0.02 m, which halves the velocity to 1.
                float accepted = Mathf.Max(0f, bodyHit.distance - .1f);
                displacement *= Mathf.Clamp01(accepted / (wanted * Mathf.Max(dt, Time.fixedDeltaTime)));
            }
            _body.linearVelocity = displacement;
            // Spin loses 65% on each tick, so the held body settles.
            _body.angularVelocity *= .35f;
            // 0.0225 is 0.15 squared. Moving the body 0.15 m from its starting point records the
            // cast as useful, and only once per grip.
            if (!_practiced && (_body.position - _origin).sqrMagnitude >= .0225f)
            {
                _practiced = true;
                Progression.MagicProgressionRuntime.RecordUsefulCast(_caster, _spell);
            }
            _visual?.Tick();
            return true;
        }

        private void Release()
        {
            // Release can arrive both from the session and from OnDisable, and this guard makes
            // the second call do nothing.
            if (!_active) return;
            _active = false;
            _collisionSafeUntil = Time.time + .5f;
            // Only the owner writes the lease keys and the body's state, and SyncNow then sends
            // the clamped motion to other peers.
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                ZDO zdo = _view.GetZDO();
                // Preserve a newer overlapping lease.
                if (zdo.GetLong(LeaseGeneration, 0L) == _generation)
                {
                    zdo.Set(LeaseUntil, 0L); zdo.RemoveZDOID(LeaseOwner);
                }
                if (_body != null)
                {
                    // Clamping keeps a body that was moving at full hold speed from flying on once
                    // it is released.
                    _body.linearVelocity = Vector3.ClampMagnitude(_body.linearVelocity, 1f);
                    _body.angularVelocity = Vector3.ClampMagnitude(_body.angularVelocity, .5f);
                    _sync?.SyncNow();
                }
            }
            if (_visual != null) Destroy(_visual.gameObject);
            _visual = null; _session = null;
        }

        /// <summary>
        /// While a session is running it is stopped; with no session, Release is called directly.
        /// </summary>
        private void OnDisable() { if (_session != null) _session.Stop(); else Release(); }
        private void OnDestroy() { OnDisable(); }
    }
}
