/*
 * Runs a temporal field spell that the server grants and every client mirrors. The local caster's
 * Cast stores a nonce, sends a request to the server peer one frame later, and gives up after ten
 * seconds. On the server, Request checks ownership, nonce order and a per-player cooldown, then
 * either broadcasts a field packet or replies with a rejection. Receive adds the field to the
 * shared static Fields list, and the owner also writes the center and end to the player's ZDO so
 * Restore can rebuild the field on Awake or OnEnable. Affects, Holds and TimeScale read that list,
 * and FixedUpdate ends each field once its time is up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Magic.Casting;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Presentation.Gravity;
using PRIRONOR.Magic.Runtime;
using PRIRONOR.Magic.UI;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.Net {
    /// <summary>Shared server-visible temporal field.</summary>
    internal sealed class ChronosphereRpc : MonoBehaviour {
        private const string RequestRpc = "MT_Magic_ChronosphereRequest_v1";
        private const string FieldRpc = "MT_Magic_ChronosphereField_v1";
        private const string RejectRpc = "MT_Magic_ChronosphereReject_v1";
        /// <summary>
        /// These ZDO keys are hashes of the strings; EndKey holds the stamped end time, and the
        /// owner sets it to 0 when the field ends.
        /// </summary>
        private static readonly int EndKey = "MT_Magic_ChronosphereEnd_v1".GetStableHashCode();
        private static readonly int CenterKey = "MT_Magic_ChronosphereCenter_v1".GetStableHashCode();
        /// <summary>
        /// Server-only map from player ID to the time that player may cast again; Request keeps it
        /// near 1024 entries, and Cleanup clears it for a new session.
        /// </summary>
        private static readonly Dictionary<long, double> ServerCooldowns = new Dictionary<long, double>();
        /// <summary>
        /// Every field active on this client; Begin adds to it and End removes from it, so
        /// membership matches _registered.
        /// </summary>
        private static readonly List<ChronosphereRpc> Fields =
            new List<ChronosphereRpc>();
        private static ZNet _network;
        internal static double Now => ZNet.instance != null
            ? ZNet.instance.GetTimeSeconds() : 0d;
        private Player _caster;
        private ZNetView _view;
        private Vector3 _center;
        private double _end;
        private long _nonce;
        /// <summary>
        /// _pending is the nonce waiting for a server answer (0 means none); _accepted is the
        /// highest nonce the server has taken from this player.
        /// </summary>
        private long _pending;
        private long _accepted;
        private float _pendingCost;
        private ChronosphereView _visual;
        private bool _registered;
        /// <summary>
        /// This process's own UID when hosting, the server peer's UID on a client, and 0 with no
        /// network; Cast refuses while it is 0.
        /// </summary>
        private static long ServerPeer =>
            ZNet.instance == null ? 0L : (ZNet.instance.IsServer()
                ? ZNet.GetUID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L);
        internal static bool HasFields => Fields.Count > 0;

        internal static void AttachExisting() {
            List<Character> all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++) Attach(all[i]);
        }

        /// <summary>
        /// Every character gets a CharacterSuspension so fields can slow or freeze it; only players
        /// get the field component, whose Awake reads the Player on the same object.
        /// </summary>
        internal static void Attach(Character actor) {
            if (actor == null) return;
            if (actor.GetComponent<CharacterSuspension>() == null)
                actor.gameObject.AddComponent<CharacterSuspension>();
            if (actor is Player && actor.GetComponent<ChronosphereRpc>() == null)
                actor.gameObject.AddComponent<ChronosphereRpc>();
        }
        private void Awake() {
            _caster = GetComponent<Player>();
            _view = GetComponent<ZNetView>();
            if (_view == null || !_view.IsValid()) return;
            EnsureNetwork();
            _view.Register<long>(RequestRpc, Request);
            _view.Register<ZPackage>(FieldRpc, Receive);
            _view.Register<long, float>(RejectRpc, Reject);
            Restore();
        }
        private void OnEnable() {
            if (_view != null && _view.IsValid()) Restore();
        }
        /// <summary>
        /// Rebuilds a field from what the owner stored in Receive; if no center was stored, the
        /// current position is used.
        /// </summary>
        private void Restore() {
            ZDO zdo = _view.GetZDO();
            double end = ChronosphereRules.EndTime(zdo.GetLong(EndKey, 0L));
            if (ChronosphereRules.AcceptWindow(Now, end))
                Begin(zdo.GetVec3(CenterKey,
                    transform.position), end);
        }
        internal static bool Holds(Character target) =>
            HasFields && CharacterSuspension.FrozenByChrono(target);

        internal static float TimeScale(Character target) =>
            !HasFields ? 1f : CharacterSuspension.ChronoTimeScale(target);
        /// <summary>
        /// Returns true when the target is inside any active field other than its own caster's, and
        /// sets end to the latest end among those fields; null or dead targets return false.
        /// </summary>
        internal static bool Affects(Character target, out double end) {
            end = 0d;
            if (Fields.Count == 0 || target == null || target.IsDead()) return false;
            double now = Now;
            for (int i = 0; i < Fields.Count; i++) {
                ChronosphereRpc item = Fields[i];
                if (item == null || !item.isActiveAndEnabled
                        || item._caster == target
                        || !ChronosphereRules.Active(now, item._end)) continue;
                float distance = (target.transform.position - item._center)
                    .sqrMagnitude;
                if (ChronosphereRules.Affects(distance,
                        item._caster == target, now, item._end))
                    end = Math.Max(end, item._end);
            }
            // end stays 0 when nothing matches, so the result is false.
            return end > now;
        }

        /// <summary>
        /// This is the client side of a cast. True means a request was queued, not that a field
        /// exists; the answer arrives later through Receive or Reject.
        /// </summary>
        internal static bool Cast(Player caster, MagicCastContext context) {
            EnsureNetwork();
            ChronosphereRpc self = caster != null
                ? caster.GetComponent<ChronosphereRpc>()
                : null;
            // Only the local owning player can ask, only with no request pending, only when not
            // frozen by another field, and only with a reachable server.
            if (self == null || caster != Player.m_localPlayer
                    || !caster.IsOwner() || caster.IsDead()
                    || caster.IsTeleporting() || Holds(caster)
                    || self._pending != 0 || ZRoutedRpc.instance == null
                    || ServerPeer == 0L || self._view == null
                    || !self._view.IsValid()) return false;
            // Example: the first cast sends nonce 1 and the next sends 2; the server accepts only
            // nonces above the last one it accepted, so a late copy of 1 is dropped.
            self._pending = ++self._nonce;
            // Kept so Reject can refund exactly what was charged: 240 times the factor, so a
            // factor of 0.5 gives 120; a factor of zero or less counts as 1.
            self._pendingCost = 240f
                * (context.ManaCostFactor > 0f ? context.ManaCostFactor : 1f);
            // The full 300 second cooldown is applied up front; Reject replaces it with the
            // server's remaining time.
            UtilityCooldownStore.Finish(caster, "chronosphere", 300f);
            self.StartCoroutine(self.SendRequest(self._pending));
            self.Invoke(nameof(ExpireRequest), 10f);
            return true;
        }

        /// <summary>
        /// A different ZNet instance means a new session, so the old session's fields and server
        /// cooldowns are dropped before the reference is updated.
        /// </summary>
        private static void EnsureNetwork() {
            if (_network == ZNet.instance) return;
            Cleanup();
            _network = ZNet.instance;
        }

        private void ExpireRequest() {
            if (_pending == 0L) return;
            _pending = 0L;
            if (_caster == Player.m_localPlayer && MagicSpellCatalog.TryGet(
                    "chronosphere", out MagicSpellDefinition spell))
                MagicAimIndicator.Failure(_caster, spell, "magic_error_no_effect");
        }

        /// <summary>
        /// Waits one frame, then sends only if this nonce is still pending, so a request cleared in
        /// the meantime is never sent.
        /// </summary>
        private IEnumerator SendRequest(long nonce) {
            yield return null;
            if (_view != null && _view.IsValid() && _pending == nonce
                    && ServerPeer != 0L)
                _view.InvokeRPC(ServerPeer, RequestRpc, nonce);
        }

        /// <summary>
        /// Runs on the server. The sender must own the caster's ZDO, and the nonce must be positive
        /// and above _accepted; _accepted is raised before any rejection, so each nonce is judged
        /// only once.
        /// </summary>
        private void Request(long sender, long nonce) {
            if (ZNet.instance == null || !ZNet.instance.IsServer()
                    || _view == null || !_view.IsValid()
                    || _view.GetZDO().GetOwner() != sender
                    || nonce <= _accepted || nonce <= 0L) return;
            _accepted = nonce;
            long casterId = _caster.GetPlayerID();
            double now = Now;
            ServerCooldowns.TryGetValue(casterId, out double until);
            if (casterId == 0L || _caster.IsDead() || _caster.IsTeleporting()
                    || Holds(_caster) || until > now) {
                // Sends the seconds left, e.g. 120 for a cooldown ending at 500 when now is 380;
                // for the other refusal reasons until is not ahead of now, so 0 is sent.
                _view.InvokeRPC(sender, RejectRpc, nonce,
                    (float)Math.Max(0d, until - now));
                return;
            }
            // At 1024 entries, the first expired entry found is removed; if none had expired and
            // this player has no entry, the request is refused with 0 seconds.
            if (ServerCooldowns.Count >= 1024) {
                long stale = 0L;
                foreach (KeyValuePair<long, double> item in ServerCooldowns) {
                    if (item.Value <= now) { stale = item.Key; break; }
                }
                if (stale != 0L) ServerCooldowns.Remove(stale);
                if (ServerCooldowns.Count >= 1024
                        && !ServerCooldowns.ContainsKey(casterId)) {
                    _view.InvokeRPC(sender, RejectRpc, nonce, 0f);
                    return;
                }
            }
            ServerCooldowns[casterId] = now
                + 300d;
            ZPackage packet = new ZPackage();
            packet.Write(nonce);
            packet.Write(_caster.transform.position);
            packet.Write(ChronosphereRules.Stamp(
                now + 30d));
            // Sent to every peer, the caster included, so all of them register the same center and
            // end.
            _view.InvokeRPC(ZNetView.Everybody, FieldRpc, packet);
        }

        /// <summary>
        /// Only packets from the server peer with a finite center and an end inside the accept
        /// window are used; a repeated or older packet for a field already registered is dropped
        /// because its end is not later.
        /// </summary>
        private void Receive(long sender, ZPackage packet) {
            if (ZRoutedRpc.instance == null || sender != ServerPeer
                    || _view == null || !_view.IsValid() || packet == null)
                return;
            long nonce = packet.ReadLong();
            Vector3 center = packet.ReadVector3();
            double end = ChronosphereRules.EndTime(packet.ReadLong());
            if (!ChronosphereRules.AcceptWindow(Now, end) || !Finite(center)
                    || (_registered && end <= _end)) return;
            // On the caster's client a matching nonce completes the request and cancels the
            // timeout.
            if (_caster == Player.m_localPlayer && _pending == nonce) {
                _pending = 0L;
                CancelInvoke(nameof(ExpireRequest));
            }
            if (_view.IsOwner()) {
                _view.GetZDO().Set(CenterKey, center);
                _view.GetZDO().Set(EndKey, ChronosphereRules.Stamp(end));
            }
            Begin(center, end);
        }

        /// <summary>
        /// Ignored unless it comes from the server, reaches the caster's client and names the
        /// pending nonce, so a stale rejection cannot refund twice.
        /// </summary>
        private void Reject(long sender, long nonce, float remaining) {
            if (ZRoutedRpc.instance == null || sender != ServerPeer
                    || _caster != Player.m_localPlayer || nonce != _pending)
                return;
            _pending = 0L;
            CancelInvoke(nameof(ExpireRequest));
            CastController caster = MTMagicPlugin.Current?.CastCtrl;
            caster?.Mana.Restore(_pendingCost);
            // Clamped to 0.01–300 seconds: a remainder of 120 stays 120, while the 0 sent for
            // other refusals becomes 0.01.
            float delay = Mathf.Clamp(remaining, 0.01f, 300f);
            caster?.State.SetCooldown("chronosphere", delay);
            UtilityCooldownStore.Finish(_caster,
                "chronosphere", delay);
            if (MagicSpellCatalog.TryGet("chronosphere",
                    out MagicSpellDefinition spell))
                MagicAimIndicator.Failure(_caster, spell,
                    "magic_error_no_effect");
        }

        private static bool Finite(Vector3 v) =>
            ChronosphereRules.Finite(v.x) && ChronosphereRules.Finite(v.y)
                && ChronosphereRules.Finite(v.z);

        /// <summary>
        /// Only the first call per activation counts; the visual gets the seconds left until end as
        /// its lifetime.
        /// </summary>
        private void Begin(Vector3 center, double end) {
            if (_registered) return;
            _center = center;
            _end = end;
            _registered = true;
            Fields.Add(this);
            _visual = ChronosphereView.Create(center, (float)(end - Now), _caster);
            RefreshCharacters();
        }

        /// <summary>
        /// While registered, ends the field when time is up or the view is gone; otherwise passes
        /// the seconds left to the visual.
        /// </summary>
        private void FixedUpdate() {
            if (!_registered) return;
            if (_view == null || !_view.IsValid() || !ChronosphereRules.Active(Now, _end))
                End();
            else _visual?.Render((float)(_end - Now));
        }

        private void End() {
            if (!_registered) return;
            _registered = false;
            Fields.Remove(this);
            if (_visual != null) {
                // The flag tells the visual whether the field reached its end time instead of
                // being cut short.
                _visual.Release(Now >= _end);
                Destroy(_visual.gameObject);
            }
            _visual = null;
            // The owner sets the stored end to 0 after ending the field.
            if (_view != null && _view.IsValid() && _view.IsOwner())
                _view.GetZDO().Set(EndKey, 0L);
            RefreshCharacters();
        }

        /// <summary>
        /// Ticks every character's suspension so freezes apply or lift at once when a field starts
        /// or ends.
        /// </summary>
        private static void RefreshCharacters() {
            List<Character> all = MagicQuery.All;
            for (int i = 0; i < all.Count; i++)
                all[i]?.GetComponent<CharacterSuspension>()?.Tick();
        }

        /// <summary>
        /// End removes the field from Fields, so the loop always shrinks the list; destroyed
        /// entries that compare equal to null are removed directly.
        /// </summary>
        internal static void Cleanup() {
            while (Fields.Count > 0) {
                ChronosphereRpc field = Fields[Fields.Count - 1];
                if (field == null) Fields.RemoveAt(Fields.Count - 1);
                else field.End();
            }
            ServerCooldowns.Clear();
            _network = null;
        }

        /// <summary>
        /// Disabling drops any pending request and ends the field locally; OnDestroy does the same.
        /// </summary>
        private void OnDisable() {
            _pending = 0L;
            CancelInvoke(nameof(ExpireRequest));
            End();
        }

        private void OnDestroy() => OnDisable();
    }
}
