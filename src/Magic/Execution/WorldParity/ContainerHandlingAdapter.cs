/*
 * Lets a caster lift one of their own placed containers and set it down a few metres away. TryCast
 * screens the container: it must be a supported kind, locally owned, the caster's own with ward
 * access, not in use or reserved, and within the rank's mass budget. Any rejection is shown as a
 * centre message; otherwise TryCast attaches a ContainerTransportSession. The session writes a
 * timed lease into the container's network object and previews a destination each tick. On
 * completion it rechecks lease and placement, then moves the object and sends the placement
 * commit, and Cleanup releases the lease only if it is still the session's own generation.
 */
using System;
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity
{
    internal static class ContainerHandlingAdapter
    {
        /// <summary>
        /// The container's own access check, called through a reflected delegate with the player
        /// id.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) }));
        /// <summary>
        /// Returns true whenever a container was selected, even a rejected one, so the caller
        /// treats the cast as handled; outcome becomes Fired only after a session has begun. Checks
        /// run in order, and the first failure chooses the message.
        /// </summary>
        internal static bool TryCast(Player caster, Collider selected, MagicSpellDefinition spell,
            MagicCastContext context, out SpellOutcome outcome)
        {
            outcome = SpellOutcome.Failed;
            Container container = selected == null ? null : selected.GetComponentInParent<Container>();
            if (container == null)
            {
                return false;
            }
            Piece piece = container.GetComponent<Piece>();
            ZNetView view = container.GetComponent<ZNetView>();
            string rejection = null;
            if (piece == null || container.GetComponentInParent<Ship>() != null
                || container.GetComponent<Rigidbody>() != null)
            {
                rejection = "handling_container_unsupported";
            }
            else if (view == null || !view.IsValid() || !view.IsOwner())
            {
                rejection = "handling_owner_required";
            }
            else if (piece.GetCreator() != caster.GetPlayerID() || !CheckAccess(container, caster.GetPlayerID())
                || !PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
            {
                rejection = "handling_no_access";
            }
            else if (container.IsInUse() || Reserved(view))
            {
                rejection = "handling_reserved";
            }
            // Mass is 40 plus the inventory's total weight, so 60 of contents gives 100 checked
            // against the rank's budget. It is computed for every container but tested only when
            // nothing else rejected it.
            float mass = 40f
                + (container.GetInventory() == null ? 0f : container.GetInventory().GetTotalWeight());
            if (rejection == null && !ObjectHandlingRules.EligibleMass(mass, context.SchoolRank))
            {
                rejection = "handling_too_heavy";
            }
            if (rejection != null)
            {
                caster.Message(MessageHud.MessageType.Center, Localization.Tr.Get(rejection));
                return true;
            }
            // Reuses a session component already on the container; Begin refuses while that
            // session is still active.
            ContainerTransportSession session = container.GetComponent<ContainerTransportSession>()
                ?? container.gameObject.AddComponent<ContainerTransportSession>();
            if (!session.Begin(caster, container, view, spell, context))
            {
                caster.Message(MessageHud.MessageType.Center, Localization.Tr.Get("handling_reserved"));
                return true;
            }
            caster.Message(MessageHud.MessageType.Center, Localization.Tr.Format("handling_container_preview",
                mass, ObjectHandlingRules.MassBudget(context.SchoolRank)));
            outcome = SpellOutcome.Fired;
            return true;
        }

        /// <summary>
        /// A container counts as reserved while the stored lease end, in game-time ticks, is later
        /// than now.
        /// </summary>
        internal static bool Reserved(ZNetView view)
        {
            return view != null && view.IsValid() && ZNet.instance != null
                && view.GetZDO().GetLong(ContainerTransportSession.UntilKey, 0L) > ZNet.instance.GetTime().Ticks;
        }
    }

    internal sealed class ContainerTransportSession : MonoBehaviour
    {
        /// <summary>
        /// Lease fields on the container's network object: the end time, the generation (game ticks
        /// when the lease started) and the holding caster.
        /// </summary>
        internal const string UntilKey = "MT.Magic.ContainerHandling.Until";
        private const string GenerationKey = "MT.Magic.ContainerHandling.Generation";
        private const string CasterKey = "MT.Magic.ContainerHandling.Caster";
        private static readonly int PlacementMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "terrain", "vehicle", "character", "character_net");
        private static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(
            AccessTools.Method(typeof(Container), "Save"));
        private static readonly Action<WearNTear> ClearSupport = AccessTools.MethodDelegate<Action<WearNTear>>(
            AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));
        /// <summary>
        /// Reusable query buffers; _groundHits serves both the ground probe and the clearance ray.
        /// </summary>
        private readonly Collider[] _overlap = new Collider[48];
        private readonly RaycastHit[] _groundHits = new RaycastHit[32];
        private Player _caster;
        private Container _container;
        private ZNetView _view;
        private PRIRONOR.Magic.Execution.Utility.UtilitySpellSession _session;
        private MagicSpellDefinition _spell;
        private int _rank;
        private long _generation;
        private Bounds _bounds;
        private Vector3 _origin;
        private Vector3 _destination;
        private Quaternion _rotation;
        private ContainerTransportVisual _visual;
        private bool _active;

        /// <summary>
        /// Merges all non-trigger colliders into one world bounding box and rejects a container
        /// that has none or whose box diagonal exceeds 6 m. The lease lasts 22 seconds (22 × 10^7
        /// ticks) from the generation.
        /// </summary>
        internal bool Begin(Player caster, Container container, ZNetView view, MagicSpellDefinition spell,
            MagicCastContext context)
        {
            if (_active || ZNet.instance == null || ContainerHandlingAdapter.Reserved(view))
            {
                return false;
            }
            _caster = caster;
            _container = container;
            _view = view;
            _spell = spell;
            _rank = context.SchoolRank;
            _origin = transform.position;
            _rotation = transform.rotation;
            Collider[] parts = container.GetComponentsInChildren<Collider>(false);
            bool found = false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!parts[i].isTrigger)
                {
                    if (!found) { _bounds = parts[i].bounds; found = true; }
                    else _bounds.Encapsulate(parts[i].bounds);
                }
            }
            if (!found || _bounds.size.magnitude > 6f)
            {
                return false;
            }
            _generation = ZNet.instance.GetTime().Ticks;
            ZDO zdo = view.GetZDO();
            zdo.Set(GenerationKey, _generation);
            zdo.Set(CasterKey, caster.GetZDOID());
            zdo.Set(UntilKey, _generation + 22L * 10000000L);
            _active = true;
            _session = PRIRONOR.Magic.Execution.Utility.UtilitySpellSession.Start(caster, spell, context,
                20f, 4f,
                Tick, Cleanup, Complete);
            // If no utility session starts, Cleanup releases the lease that was just written.
            if (_session == null)
            {
                Cleanup();
                return false;
            }
            _visual = ContainerTransportVisual.Create(container);
            // An immediate tick shows the first preview.
            Tick(0f);
            return true;
        }

        /// <summary>
        /// The lease holds only while the generation and caster stored on the network object are
        /// still this session's. The caster must be alive, not teleporting and within 12 m of the
        /// origin. The container must still be the caster's, not in use, ward-accessible and within
        /// the mass budget.
        /// </summary>
        private bool ValidLease()
        {
            return _active && _caster != null && !_caster.IsDead() && !_caster.IsTeleporting()
                && _container != null && !_container.IsInUse() && _view != null && _view.IsValid() && _view.IsOwner()
                && _view.GetZDO().GetLong(GenerationKey, 0L) == _generation
                && _view.GetZDO().GetZDOID(CasterKey) == _caster.GetZDOID()
                && (_caster.transform.position - _origin).sqrMagnitude
                <= 12f * 12f
                && PrivateArea.CheckAccess(_origin, 0f, false, false)
                && _container.GetComponent<Piece>().GetCreator() == _caster.GetPlayerID()
                && ObjectHandlingRules.EligibleMass(
                    40f
                    + _container.GetInventory().GetTotalWeight(), _rank);
        }

        /// <summary>
        /// Returns false once the lease no longer holds; otherwise it moves the preview and marks
        /// whether the current spot is valid.
        /// </summary>
        private bool Tick(float dt)
        {
            if (!ValidLease())
            {
                return false;
            }
            bool valid = Placement(out _destination);
            _visual?.Show(_destination, _rotation, valid);
            return true;
        }

        /// <summary>
        /// Aims 4 m from the caster's center along the camera's forward, then probes down from 3 m
        /// above over 6 m. It keeps the nearest hit that is fairly flat (normal y of at least 0.85)
        /// and is not the container, a character or a ship.
        /// </summary>
        private bool Placement(out Vector3 destination)
        {
            Vector3 center = _caster.GetCenterPoint();
            Vector3 aim = GameCamera.instance == null ? _caster.transform.forward
                : GameCamera.instance.transform.forward;
            destination = center + aim * 4f;
            int count = Physics.RaycastNonAlloc(destination + Vector3.up * 3f, Vector3.down,
                _groundHits, 6f, PlacementMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            RaycastHit hit = new RaycastHit();
            for (int i = 0; i < count; i++)
            {
                RaycastHit candidate = _groundHits[i];
                if (candidate.collider.transform.IsChildOf(transform)
                    || candidate.collider.GetComponentInParent<Character>() != null
                    || candidate.collider.GetComponentInParent<Ship>() != null
                    || candidate.normal.y < 0.85f || candidate.distance >= best)
                {
                    continue;
                }
                best = candidate.distance;
                hit = candidate;
            }
            if (best == float.MaxValue)
            {
                return false;
            }
            // Lifts the bottom of the bounds 4 cm above the ground. With origin y 10, bounds min y
            // 9.9 and ground at 20, destination y is 20 - (-0.1) + 0.04 = 20.14.
            destination.y = hit.point.y - (_bounds.min.y - _origin.y) + 0.04f;
            if (!PrivateArea.CheckAccess(destination, 0f, false, false)
                || (destination - _origin).sqrMagnitude > 16f * 16f)
            {
                return false;
            }
            // The box check uses the bounds moved by the same offset and shrunk to 96%,
            // axis-aligned because the bounds are in world space. A full buffer may hide further
            // hits, so it counts as a failure.
            Vector3 destinationCenter = _bounds.center + destination - _origin;
            int overlaps = Physics.OverlapBoxNonAlloc(destinationCenter, _bounds.extents * 0.96f,
                _overlap, Quaternion.identity, PlacementMask, QueryTriggerInteraction.Ignore);
            if (overlaps >= _overlap.Length)
            {
                return false;
            }
            for (int i = 0; i < overlaps; i++)
            {
                if (!_overlap[i].transform.IsChildOf(transform))
                {
                    return false;
                }
            }
            // The line from the caster's center to the new center must hit nothing but the
            // container or the caster.
            int clearance = Physics.RaycastNonAlloc(center, destinationCenter - center, _groundHits,
                Vector3.Distance(center, destinationCenter), PlacementMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < clearance; i++)
            {
                if (!_groundHits[i].collider.transform.IsChildOf(transform)
                    && _groundHits[i].collider.GetComponentInParent<Player>() != _caster)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rechecks lease and placement, then saves the container before moving its network object
        /// and transform. SyncTransforms makes physics see the new position at once.
        /// </summary>
        private bool Complete()
        {
            if (!ValidLease() || !Placement(out _destination))
            {
                _caster?.Message(MessageHud.MessageType.Center, Localization.Tr.Get("handling_invalid_placement"));
                return false;
            }
            ZDO zdo = _view.GetZDO();
            try
            {
                Save(_container);
                zdo.SetPosition(_destination);
                zdo.SetRotation(_rotation);
                transform.SetPositionAndRotation(_destination, _rotation);
                Physics.SyncTransforms();
            }
            catch (Exception exception)
            {
                // If the move throws, the object is put back at the origin.
                zdo.SetPosition(_origin);
                zdo.SetRotation(_rotation);
                transform.SetPositionAndRotation(_origin, _rotation);
                Debug.LogException(exception);
                _caster.Message(MessageHud.MessageType.Center, Localization.Tr.Get("handling_invalid_placement"));
                return false;
            }
            try
            {
                // These steps follow a completed move, so their errors are only logged and the
                // method still reports success.
                PRIRONOR.Magic.Execution.Net.ContainerPlacementRpc.Commit(_caster, _view, _origin, _destination, _rotation);
                WearNTear support = _container.GetComponent<WearNTear>();
                if (support != null) ClearSupport(support);
                // The cast counts as useful only when the container moved more than 0.25 m (0.25²
                // = 0.0625).
                if ((_destination - _origin).sqrMagnitude > 0.0625f)
                {
                    PRIRONOR.Magic.Progression.MagicProgressionRuntime.RecordUsefulCast(_caster, _spell);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            return true;
        }

        /// <summary>
        /// Runs at most once per activation. The lease keys are cleared only if the stored
        /// generation is still this session's, so a newer lease is not wiped.
        /// </summary>
        private void Cleanup()
        {
            if (!_active)
            {
                return;
            }
            _active = false;
            if (_view != null && _view.IsValid() && _view.IsOwner()
                && _view.GetZDO().GetLong(GenerationKey, 0L) == _generation)
            {
                _view.GetZDO().Set(UntilKey, 0L);
                _view.GetZDO().RemoveZDOID(CasterKey);
            }
            if (_visual != null)
            {
                UnityEngine.Object.Destroy(_visual.gameObject);
            }
            _visual = null;
            _session = null;
        }

        /// <summary>
        /// Stops a running session; without one, it releases the lease directly. Destroying the
        /// component takes the same path.
        /// </summary>
        private void OnDisable()
        {
            if (_session != null)
            {
                _session.Stop();
            }
            else
            {
                Cleanup();
            }
        }

        private void OnDestroy() => OnDisable();
    }
}
