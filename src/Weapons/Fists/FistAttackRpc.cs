/*
 * Carries fist effect packets and hit receipts between clients over RPCs on each player's network
 * view. The Harmony patch gives every Player one FistNetwork. The owner broadcasts numbered effect
 * packets, and each peer validates them, drops stale serials and passes them to FistVisualPool.
 * The client owning a struck character reports the hit to the attacker's owner, which first checks
 * that the reporter owns the target and then confirms the hit with the local fist session.
 */
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistNetwork : MonoBehaviour
    {
        private const string VisualRpc = "MT_Weapons_FistVfx_v1";
        private const string ReceiptRpc = "MT_Weapons_FistContact_v1";
        private ZNetView _view;
        private Player _player;
        /// <summary>
        /// Last serial sent. It runs from 1 to 1000000 and then wraps back to 1.
        /// </summary>
        private int _nextEvent;
        /// <summary>
        /// Highest serial accepted from _seenOwner. It is reset to 0 whenever a different peer
        /// sends as owner.
        /// </summary>
        private int _seenEvent;
        private long _seenOwner;
        private bool _registered;

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _player = GetComponent<Player>();
            Register();
        }

        /// <summary>
        /// Registration is retried here in case the view was not yet valid in Awake. _registered
        /// keeps the handlers from being added twice.
        /// </summary>
        private void Start() { Register(); }

        private void Register()
        {
            if (_registered || _view == null || !_view.IsValid()) return;
            _view.Register<ZPackage>(VisualRpc, ReceiveVisual);
            _view.Register<ZDOID>(ReceiptRpc, ReceiveContact);
            _registered = true;
        }

        internal long Send(FistVisualKind kind, Vector3 position, Vector3 direction, float size)
        {
            // Only the owning client sends. A return of 0 means nothing was sent, because serials
            // start at 1.
            if (_view == null || !_view.IsValid() || !_view.IsOwner()) return 0L;
            _nextEvent = _nextEvent >= 1000000 ? 1 : _nextEvent + 1;
            ZPackage packet = new ZPackage(); packet.Write(_nextEvent); packet.Write((int)kind); packet.Write(position); packet.Write(direction); packet.Write(size);
            _view.InvokeRPC(ZNetView.Everybody, VisualRpc, packet);
            return _nextEvent;
        }

        private void ReceiveVisual(long sender, ZPackage packet)
        {
            // Packets are accepted only from the current owner of this player's ZDO.
            if (_view == null || !_view.IsValid() || sender != _view.GetZDO().GetOwner() || packet is null) return;
            int serial = packet.ReadInt(), rawKind = packet.ReadInt();
            Vector3 position = packet.ReadVector3(), direction = packet.ReadVector3();
            float size = packet.ReadSingle();
            // Rejects kinds outside 0 to 13, sizes outside 0 to 1000000, non-finite vectors, and
            // positions more than 80 m from this player (6400 is 80 squared).
            if (serial < 1 || serial > 1000000 || rawKind < 0 || rawKind > 13 || !Finite(position) || !Finite(direction) || float.IsNaN(size) || float.IsInfinity(size) || size < 0f || size > 1000000f || (position - transform.position).sqrMagnitude > 6400f) return;
            if (_seenOwner != sender) { _seenOwner = sender; _seenEvent = 0; }
            // Drops repeats and older serials except just after a wrap. With _seenEvent 999500,
            // serial 3 fails both right-hand tests and is accepted. With _seenEvent 500, serial
            // 400 is dropped.
            if (serial <= _seenEvent && (_seenEvent <= 999000 || serial >= 1000)) return;
            _seenEvent = serial;
            FistVisualPool.Show(_view.GetZDO().m_uid, serial, (FistVisualKind)rawKind, position, direction, size);
        }

        private void ReceiveContact(long sender, ZDOID target)
        {
            // Runs only on the attacker's own client. Because the sender must own the reported
            // target, a peer can confirm hits only on characters whose ZDO it owns.
            if (_player == null || _player != Player.m_localPlayer || !_view.IsOwner()) return;
            ZDO zdo = ZDOMan.instance?.GetZDO(target);
            if (zdo is null || zdo.GetOwner() != sender) return;
            MTSwordPlugin.Current?.Session?.Fists.ConfirmContact(target);
        }

        internal static void Receipt(Character target, Player attacker)
        {
            ZNetView targetView = target.GetComponent<ZNetView>(), attackerView = attacker.GetComponent<ZNetView>();
            if (targetView == null || !targetView.IsValid() || !targetView.IsOwner() || attackerView == null || !attackerView.IsValid()) return;
            // A local attacker is confirmed directly, without an RPC round trip.
            if (attacker == Player.m_localPlayer) { MTSwordPlugin.Current?.Session?.Fists.ConfirmContact(targetView.GetZDO().m_uid); return; }
            attackerView.InvokeRPC(attackerView.GetZDO().GetOwner(), ReceiptRpc, targetView.GetZDO().m_uid);
        }

        private static bool Finite(Vector3 value) { return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z); }

        private void OnDisable()
        {
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            // Combat is cancelled only when this component belongs to the session's player. Pooled
            // visuals are hidden for any player.
            if (_player != null && session?.Player == _player) session.Fists.CancelCombat();
            if (_view != null && _view.IsValid()) FistVisualPool.Hide(_view.GetZDO().m_uid);
            GetComponent<FistPhantomView>()?.Stop();
        }

        private void OnDestroy() { OnDisable(); }
    }

    internal static class FistVfxRpc
    {
        internal static long Send(Character actor, FistVisualKind kind, Vector3 position, Vector3 direction, float size)
        {
            // Returns 0 when the actor is null or has no FistNetwork, the same value Send uses for
            // nothing sent.
            return actor == null ? 0L : actor.GetComponent<FistNetwork>()?.Send(kind, position, direction, size) ?? 0L;
        }
    }

    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class FistNetworkRegistration
    {
        private static void Postfix(Player __instance) { if (__instance.GetComponent<FistNetwork>() == null) __instance.gameObject.AddComponent<FistNetwork>(); }
    }
}
