/*
 * Carries a gravity pull or lift from a hostile caster to the client that controls the victim
 * player, and starts the motion there through the movement service. Send applies the motion
 * directly when the victim is the local player. Otherwise it routes an RPC to the owner of the
 * victim's ZDO, and Receive accepts it only if the victim id matches the local player. Apply
 * checks the kind, the numbers, who owns the caster, hostility and distance before Begin asks for
 * a movement token. All state sits on one static instance, so each client tracks at most one club
 * gravity motion. Cancel kinds end that motion only when they name the same source.
 */
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Movement;
using PRIRONOR.Weapons.Presentation;
using UnityEngine;

namespace PRIRONOR.Weapons.Clubs
{
    // Routes hostile gravity motion to the victim player's owning client and
    // runs it there through the movement service.
    internal sealed class ClubPlayerGravity : IMovementOperation
    {
        /// <summary>
        /// Every client must register and invoke this exact name, or routed calls go unanswered.
        /// </summary>
        private const string Rpc = "MT_Sword_ClubPlayerGravity_v1";
        /// <summary>
        /// Priority sent with every movement request that Begin makes.
        /// </summary>
        internal const int MovementPriority = 30;
        /// <summary>
        /// Compared squared in Apply, so the limit is 1600 against squared distances.
        /// </summary>
        internal const float MaxReach = 40f;
        /// <summary>
        /// The single operation object that the movement service drives, which makes its token,
        /// player and source fields per-client state.
        /// </summary>
        private static readonly ClubPlayerGravity Local = new ClubPlayerGravity();
        /// <summary>
        /// The router instance the handler was registered on, so repeated calls skip registration
        /// while a different instance gets registered again.
        /// </summary>
        private static ZRoutedRpc _router;
        private IMovementToken _token;
        private Player _player;
        private ZDOID _source;

        internal static void RegisterRpc()
        {
            var r = ZRoutedRpc.instance;
            if (r == null || ReferenceEquals(r, _router)) return;
            // Parameter order must match the InvokeRoutedRPC call in Send: source id, victim id,
            // kind as int, anchor, duration. The router passes the sending peer id first to
            // Receive.
            r.Register<ZDOID, ZDOID, int, Vector3, float>(Rpc, Receive);
            _router = r;
        }

        internal static bool Supports(ClubEnemyMotion.Kind kind)
        {
            // Relies on every kind from GravityPulse through CancelGravityLift being contiguous in
            // the enum, so reordering it changes what passes.
            return kind >= ClubEnemyMotion.Kind.GravityPulse
                && kind <= ClubEnemyMotion.Kind.CancelGravityLift;
        }

        private static bool IsCancel(ClubEnemyMotion.Kind kind)
        {
            return kind == ClubEnemyMotion.Kind.CancelGravityPulse
                || kind == ClubEnemyMotion.Kind.CancelGravityLift;
        }

        internal static void Send(
            Character source,
            Player victim,
            ClubEnemyMotion.Kind kind,
            Vector3 anchor,
            float duration)
        {
            // Self-inflicted motion and unsupported kinds are rejected before any network work.
            if (source == null || victim == null || ReferenceEquals(source, victim) || !Supports(kind)) return;
            var sourceView = source.GetComponent<ZNetView>();
            var victimView = victim.GetComponent<ZNetView>();
            if (sourceView == null || !sourceView.IsValid() || victimView == null || !victimView.IsValid()) return;
            RegisterRpc();
            var sourceId = sourceView.GetZDO().m_uid;
            // A local victim skips the network, and this client's own UID stands in as sender, so
            // the ownership check in Apply passes only when this client owns the caster.
            if (ReferenceEquals(victim, Player.m_localPlayer))
            {
                Apply(ZNet.instance != null ? ZNet.GetUID() : 0L, sourceId, kind, anchor, duration);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            // Routed to whichever peer owns the victim's ZDO, with the kind flattened to int for
            // the wire.
            ZRoutedRpc.instance.InvokeRoutedRPC(
                victimView.GetZDO().GetOwner(), Rpc,
                sourceId, victimView.GetZDO().m_uid, (int)kind, anchor, duration);
        }

        private static void Receive(long sender, ZDOID sourceId, ZDOID victimId, int kind, Vector3 anchor, float duration)
        {
            var player = Player.m_localPlayer;
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            // A client that no longer controls the named victim drops the request.
            if (view == null || !view.IsValid() || view.GetZDO().m_uid != victimId) return; // never redirect
            // The int is cast back unchecked here, and Apply's Supports test rejects values
            // outside the gravity range.
            Apply(sender, sourceId, (ClubEnemyMotion.Kind)kind, anchor, duration);
        }

        private static void Apply(long sender, ZDOID sourceId, ClubEnemyMotion.Kind kind, Vector3 anchor, float duration)
        {
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.IsTeleporting() || !Supports(kind)) return;
            // Networked values that are NaN or infinite stop here before they reach clamping or
            // motion code.
            if (!Finite(anchor.x) || !Finite(anchor.y) || !Finite(anchor.z) || !Finite(duration)) return;
            if (IsCancel(kind))
            {
                // Cancels skip the dodge, caster and distance checks, and Cancel itself still
                // ignores a different source.
                Local.Cancel(sourceId);
                return;
            }
            // A dodging player is left alone; nothing is queued.
            if (player.InDodge()) return;
            var sourceValue = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(sourceId) : null;
            var source = sourceValue != null ? sourceValue.GetComponent<Character>() : null;
            var sourceView = source != null ? source.GetComponent<ZNetView>() : null;
            // The sender must own the caster's ZDO. The caster must also be alive, untamed, able
            // to cast gravity and hostile to this player.
            if (sourceView == null || !sourceView.IsValid() || sourceView.GetZDO().GetOwner() != sender
                || source.IsDead() || source.IsTamed() || !ClubEnemyMotion.IsGravityCaster(source)
                || !ClubHostility.Hostile(source, player)) return;
            var origin = source.transform.position;
            // Both the player and the anchor must be within 40 m of the caster: 30 m gives 900 and
            // passes, 45 m gives 2025 and is dropped.
            if ((player.transform.position - origin).sqrMagnitude > MaxReach * MaxReach
                || (anchor - origin).sqrMagnitude > MaxReach * MaxReach) return;
            // Lift lasts 0.12–5 s and other kinds 0.12–2.5 s, so a pulse asked for 4 s runs 2.5 s,
            // while a lift stays at 4 s.
            Local.Begin(player, sourceId, kind, anchor, Mathf.Clamp(duration, 0.12f, kind == ClubEnemyMotion.Kind.GravityLift ? 5f : 2.5f));
        }

        private void Begin(
            Player player,
            ZDOID source,
            ClubEnemyMotion.Kind kind,
            Vector3 anchor,
            float duration)
        {
            if (!MTFoundationPlugin.TryGetMovement(out var service) || service == null) return;
            // The new player and source are written before TryStart so they are in place when the
            // service gets this operation. On refusal the earlier values are restored so a running
            // motion keeps its state.
            var previousToken = _token;
            var previousPlayer = _player;
            var previousSource = _source;
            _player = player;
            _source = source;
            if (!service.TryStart(new MovementRequest(this, MovementPriority), out _token))
            {
                // Another movement owns the player; the gravity motion is dropped.
                _token = previousToken;
                _player = previousPlayer;
                _source = previousSource;
                return;
            }
            // The visible motion starts only after a token has been granted.
            ClubEnemyMotion.BeginOnLocalPlayer(player, kind, anchor, duration);
        }

        public bool Step(float deltaTime)
        {
            // Becomes false once the local player changes, dies, or the club motion stops moving.
            return _player != null && ReferenceEquals(_player, Player.m_localPlayer)
                && !_player.IsDead() && ClubEnemyMotion.IsMoving(_player);
        }

        public void Stop(MovementStopReason reason)
        {
            _token = null;
            // A Normal stop leaves the club motion alone, and any other reason halts it on the
            // player.
            if (reason != MovementStopReason.Normal && _player != null) ClubEnemyMotion.StopOn(_player);
            _player = null;
        }

        private void Cancel(ZDOID source)
        {
            // Does nothing when no motion is running or when it was started by another source.
            if (_token == null || _source != source) return;
            var token = _token;
            // The field is cleared before Dispose, so it never refers to a disposed token.
            _token = null;
            token.Dispose();
            if (_player != null) ClubEnemyMotion.StopOn(_player);
            _player = null;
        }

        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
