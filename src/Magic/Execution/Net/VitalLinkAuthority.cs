/*
 * Runs a two-step handshake that binds a casting player to one receiver for a timed life link,
 * with each side's network owner deciding for its own body. The caster's Prepare sends Reserve and
 * waits for Ready, then Commit sends Commit and waits for Committed, after which a spell session
 * runs for the remaining lease. The receiver's owner answers both requests in Receive. It first
 * holds a short in-memory reservation, then writes caster, token and expiry into its ZDO. Cancel,
 * Used and Ended messages, plus distance checks on both sides, end the link or report its use.
 */
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Utility;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Presentation.Vfx;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace PRIRONOR.Magic.Execution.Net
{
    internal sealed class VitalLinkAuthority : MonoBehaviour
    {
        internal const string RpcName = "MT_Magic_VitalLinkContract_v1";
        /// <summary>
        /// Consent is kept twice: under ConsentSaveKey in the player's saved custom data, and under
        /// ConsentKey in the ZDO, where Allows reads it.
        /// </summary>
        internal const string ConsentKey = "MT_Magic_VitalLinkConsent_v1";
        internal const string ConsentSaveKey = "MT.Magic.VitalLinkConsent";
        internal const string CasterKey = "MT_Magic_VitalLinkCaster_v1";
        internal const string TokenKey = "MT_Magic_VitalLinkToken_v1";
        internal const string ExpiryKey = "MT_Magic_VitalLinkExpiry_v1";
        /// <summary>
        /// Reserve, Commit and Cancel go from caster to receiver; Ready, Committed, Used and Ended
        /// are the receiver's replies or notices back to the caster. Receive rejects any integer
        /// outside 0 to 6, so reordering or adding members changes what is sent over the wire.
        /// </summary>
        private enum Operation { Reserve, Ready, Commit, Committed, Cancel, Used, Ended }
        /// <summary>
        /// _issuedToken is static, so every cast from this process draws from one increasing
        /// counter; _reservedBy and _reservedToken record which caster holds this body's
        /// reservation on the receiver side.
        /// </summary>
        private Character _body, _target; private ZNetView _view; private ZDOID _reservedBy; private long _reservedToken, _token; private static long _issuedToken;
        /// <summary>
        /// _reserveUntil is in Time.time seconds while the ZDO expiry is network time in
        /// milliseconds; _outside counts seconds the linked caster has spent beyond 20 units.
        /// </summary>
        private float _reserveUntil, _outside; private bool _prepared, _committing;
        private Action<bool> _ready, _committed; private Action _uncertain;
        private MagicSpellDefinition _spell; private MagicCastContext _context; private UtilitySpellSession _session; private SpellEffectRegistry.PracticeOnce _practice;
        private void Awake() { _body = GetComponent<Character>(); _view = GetComponent<ZNetView>(); if (_view != null && _view.IsValid()) _view.Register<ZPackage>(RpcName, Receive); }
        /// <summary>
        /// Publishes the saved consent to the ZDO on the owning client only, so a player with no
        /// saved value starts as refusing links.
        /// </summary>
        private void Start() { if (_body is Player player && player.IsOwner()) _view.GetZDO().Set(ConsentKey, player.m_customData.TryGetValue(ConsentSaveKey, out string saved) && saved == "true"); }
        /// <summary>
        /// Gets or adds the component, so sending to a body that never had one still creates an
        /// endpoint; returns null only for a null body.
        /// </summary>
        internal static VitalLinkAuthority Endpoint(Character body) => body == null ? null : body.GetComponent<VitalLinkAuthority>() ?? body.gameObject.AddComponent<VitalLinkAuthority>();
        /// <summary>
        /// Revoking consent also drops any link this player is currently receiving.
        /// </summary>
        internal static void SetConsent(Player player, bool consent) { if (player == null || !player.IsOwner()) return; player.m_customData[ConsentSaveKey] = consent ? "true" : "false"; VitalLinkAuthority authority = Endpoint(player); authority._view.GetZDO().Set(ConsentKey, consent); if (!consent) authority.ClearReceiver(); }
        internal static bool Allows(Player caster, Character receiver)
        {
            // A caster with PvP enabled can never link.
            if (caster == null || receiver == null || caster == receiver || caster.IsDead() || receiver.IsDead() || caster.IsTeleporting() || receiver.IsTeleporting() || caster.IsPVPEnabled()) return false;
            // A player receiver must have PvP off and have published consent in its ZDO.
            if (receiver is Player player) { ZNetView view = player.GetComponent<ZNetView>(); return !player.IsPVPEnabled() && view != null && view.IsValid() && view.GetZDO().GetBool(ConsentKey); }
            // Any other receiver must be tamed and currently following the caster.
            MonsterAI ai = receiver.GetComponent<MonsterAI>(); return receiver.IsTamed() && ai != null && ai.GetFollowTarget() == caster.gameObject;
        }
        /// <summary>
        /// Reads the incoming link from the ZDO and also prunes it: an expired link, or on the
        /// owner a caster that no longer passes Allows, is cleared and reported as not busy.
        /// </summary>
        private bool ReceiverBusy
        {
            get
            {
                if (_view == null || !_view.IsValid()) return false;
                ZDO zdo = _view.GetZDO(); if (zdo.GetZDOID(CasterKey) == ZDOID.None) return false;
                if (ZNet.instance != null && ZNet.instance.GetTimeSeconds() * 1000.0 >= zdo.GetLong(ExpiryKey)) { ClearReceiver(); return false; }
                if (_view.IsOwner() && ZNetScene.instance != null) { GameObject casterObject = ZNetScene.instance.FindInstance(zdo.GetZDOID(CasterKey)); if (!Allows(casterObject != null ? casterObject.GetComponent<Player>() : null, _body)) { ClearReceiver(); return false; } }
                return true;
            }
        }
        /// <summary>
        /// Covers both roles: a pending or active outgoing link, a held reservation, an incoming
        /// link, or the session registry listing this body. Prepare and Reserve both check it, so a
        /// body that is casting a link refuses reservations and the other way round.
        /// </summary>
        internal bool Busy => _target != null || _reserveUntil > Time.time || ReceiverBusy || VitalLinkSession.Contains(_body);
        internal bool Prepared => _prepared && _target != null; internal Character PreparedTarget => Prepared ? _target : null;
        /// <summary>
        /// Must run on the caster's owner with the target within 15 units and visible; if any check
        /// fails it returns false and sends nothing. Otherwise it issues a new token, sends Reserve
        /// with a two-second expiry, and arms a two-second timeout that cancels if Ready has not
        /// arrived for that same token.
        /// </summary>
        internal bool Prepare(Player caster, Character target, Action<bool> ready, Action<bool> committed, Action uncertain)
        {
            if (!caster.IsOwner() || Busy || !Allows(caster, target) || Vector3.SqrMagnitude(caster.transform.position - target.transform.position) > 15f * 15f || !TransfusionDamageRpc.Visible(caster, target)) return false;
            // The token is the larger of the previous token plus one and the current UTC tick
            // count, so it stays strictly increasing within this process, which the receiver's
            // per-sender replay check relies on.
            _issuedToken = Math.Max(_issuedToken + 1L, DateTime.UtcNow.Ticks); _token = _issuedToken; _target = target; _ready = ready; _committed = committed; _prepared = false; _committing = false; _uncertain = uncertain; long token = _token;
            Send(target, Operation.Reserve, caster.GetZDOID(), token, expires: (long)((ZNet.instance.GetTimeSeconds() + 2) * 1000));
            MagicScheduler.After(2f, () => { if (this != null && _token == token && !_prepared) Fail(); }); return true;
        }
        /// <summary>
        /// Only valid after Ready was accepted and while no other commit is in flight. Sends the
        /// link duration for the caster's school rank. If no Committed reply comes within two
        /// seconds, the pending callbacks are detached before Cancel, so committed(false) is not
        /// raised and the uncertain callback runs instead.
        /// </summary>
        internal bool Commit(Player caster, MagicSpellDefinition spell, MagicCastContext context)
        {
            if (!Prepared || _committing || !Allows(caster, _target)) return false;
            long token = _token; _spell = spell; _context = context; _committing = true; _practice = new SpellEffectRegistry.PracticeOnce(caster, spell);
            Send(_target, Operation.Commit, caster.GetZDOID(), token, true, LifeTransferRules.LinkDuration(context.SchoolRank));
            MagicScheduler.After(2f, () => { if (this == null || _token != token || _committed == null) return; var uncertain = _uncertain; _committed = null; _uncertain = null; Cancel(); uncertain?.Invoke(); }); return true;
        }
        /// <summary>
        /// Converts the receiver's expiry into the seconds left on this client and fails if none
        /// remain. The session keeps running while Allows holds and the caster has not stayed
        /// beyond 20 units for a full second. The distance counter resets to zero whenever the
        /// target is back in range, and the session's end calls Cancel.
        /// </summary>
        private bool StartConfirmed(Player caster, long expires)
        {
            float remaining = LifeTransferRules.RemainingLease(expires, ZNet.instance.GetTimeSeconds());
            if (remaining <= 0f) return false; float outside = 0f;
            _session = UtilitySpellSession.Start(caster, _spell, _context, remaining, 1.5f, dt => { if (!Allows(caster, _target)) return false; outside = Vector3.SqrMagnitude(caster.transform.position - _target.transform.position) > 20f * 20f ? outside + dt : 0f; return outside < 1f; }, Cancel, null);
            if (_session == null) return false; LifeTetherView.Set(caster, _target, false); return true;
        }
        /// <summary>
        /// Detaches both callbacks first, so a second acceptance, such as Used arriving after
        /// Committed, finds nothing to complete. If the session cannot start, the link is cancelled
        /// and reported as uncertain rather than refused.
        /// </summary>
        private void CompleteAccepted(long expires)
        {
            var committed = _committed; var uncertain = _uncertain; _committed = null; _uncertain = null; if (committed == null) return;
            if (!(_body is Player caster && StartConfirmed(caster, expires))) { Cancel(); uncertain?.Invoke(); return; }
            committed(true);
        }
        /// <summary>
        /// Captures target and token before clearing them, so the receiver can match and release
        /// this exact reservation or link. A pending ready is told false; committed is told false
        /// only while a commit is in flight; uncertain is dropped without being called.
        /// </summary>
        internal void Cancel()
        {
            Character target = _target; long token = _token; _target = null; _prepared = false; if (target != null && _body != null) Send(target, Operation.Cancel, _body.GetZDOID(), token);
            LifeTetherView.Set(_body, null, false); if (_session != null && _session.Active) _session.Stop(); _session = null; var ready = _ready; _ready = null; ready?.Invoke(false);
            var committed = _committed; _committed = null; if (_committing) committed?.Invoke(false); _committing = false; _uncertain = null;
        }
        private void Fail() => Cancel();
        /// <summary>
        /// Delivers one fixed-size message to whoever owns the receiver. When that is this client,
        /// the package is rewound and passed straight to Receive with the local UID as sender, so a
        /// local delivery goes through the same checks as a remote RPC.
        /// </summary>
        private static void Send(Character receiver, Operation operation, ZDOID actor, long token, bool accepted = false, float duration = 0f, long expires = 0L)
        {
            VitalLinkAuthority authority = Endpoint(receiver); if (authority == null || authority._view == null || !authority._view.IsValid()) return;
            ZPackage package = new ZPackage(); package.Write((int)operation); package.Write(actor); package.Write(token); package.Write(accepted); package.Write(duration); package.Write(expires); // 37 bytes.
            if (authority._view.IsOwner()) { package.SetPos(0); authority.Receive(ZNet.GetUID(), package); }
            else authority._view.InvokeRPC(RpcName, package);
        }
        /// <summary>
        /// Per sending peer: the last token granted, when it was last heard from, the earliest time
        /// its next Reserve is considered, and the caster it spoke for.
        /// </summary>
        private sealed class ReservationStamp { internal long Token; internal float Seen; internal float Next; internal ZDOID Caster; }
        private readonly Dictionary<long, ReservationStamp> _seenReservations = new Dictionary<long, ReservationStamp>(); private readonly List<long> _expiredSenders = new List<long>();
        /// <summary>
        /// Acts only on the owner of this body and only on packets of the exact size Send writes.
        /// The actor named in the packet must be a character owned by the sending peer, so a peer
        /// cannot speak for another peer's character. Replies are matched against the outgoing
        /// link's target and token; requests need a player actor.
        /// </summary>
        private void Receive(long sender, ZPackage packet)
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || packet == null || packet.Size() != 37 || ZNetScene.instance == null) return;
            Operation operation = (Operation)packet.ReadInt(); ZDOID actor = packet.ReadZDOID(); long token = packet.ReadLong(); bool accepted = packet.ReadBool(); float duration = packet.ReadSingle(); long expires = packet.ReadLong();
            if (token <= 0L || (int)operation < 0 || (int)operation > 6) return;
            GameObject actorObject = ZNetScene.instance.FindInstance(actor); Character self = actorObject != null ? actorObject.GetComponent<Character>() : null; if (self == null || self.GetOwner() != sender) return;
            // These four answer this body's own outgoing link, so the actor is the receiver and
            // must match the current target and token.
            if (operation == Operation.Ready || operation == Operation.Committed || operation == Operation.Used || operation == Operation.Ended)
            {
                if (_target != self || _token != token) return;
                if (operation == Operation.Ready)
                {
                    if (_ready == null) return;
                    // A refused reservation cancels the whole attempt, which calls ready(false)
                    // because _ready is still set.
                    if (!accepted) Fail();
                    else { _prepared = true; var ready = _ready; _ready = null; ready(true); }
                    return;
                }
                if (operation == Operation.Committed)
                {
                    if (!_committing || _committed == null) return;
                    if (!accepted) Fail(); else CompleteAccepted(expires);
                    return;
                }
                // Used means the receiver applied the link. If the Committed reply was lost, its
                // expiry completes the commit here, and while the session runs each use records a
                // practice hit and pulses the tether. Ended cancels.
                if (operation == Operation.Used)
                {
                    if (_committed != null && _committing) CompleteAccepted(expires);
                    if (_session != null && _session.Active) { _practice?.Hit(true); LifeTetherView.Pulse(_body, false); }
                }
                else Cancel();
                return;
            }
            if (!(self is Player caster)) return;
            // Cancel releases the reservation and the ZDO link only when both caster and token
            // match, so a stale cancel from an older cast leaves a newer link in place.
            if (operation == Operation.Cancel) { if (_reservedBy == actor && _reservedToken == token) { _reservedBy = ZDOID.None; _reserveUntil = 0f; } ZDO endingZdo = _view.GetZDO(); if (endingZdo.GetZDOID(CasterKey) == actor && endingZdo.GetLong(TokenKey) == token) ClearReceiver(); return; }
            // Re-checks permission, 15-unit range and visibility from the receiver's own view of
            // both bodies.
            bool receiverVisible = Allows(caster, _body) && Vector3.SqrMagnitude(caster.transform.position - _body.transform.position) <= 15f * 15f && TransfusionDamageRpc.Visible(caster, _body);
            if (operation == Operation.Reserve)
            {
                // The requested expiry must lie more than zero and at most 2.1 seconds ahead on
                // this client's network clock. With equal clocks, a Reserve stamped now plus 2
                // that arrives 0.3 seconds later leaves 1.7 and passes; a past or far-future stamp
                // gets an explicit Ready false.
                double wire = expires / 1000.0 - ZNet.instance.GetTimeSeconds(); if (wire <= 0d || wire > 2.1d) { Send(caster, Operation.Ready, _body.GetZDOID(), token); return; }
                PurgeReservations();
                // A Reserve from one peer is dropped without reply if it comes within 0.2 seconds
                // of the previous one. A repeat of the reservation already held is granted again;
                // otherwise the body must be idle and the token must exceed the last one granted
                // to that peer, so an old packet cannot reopen a finished cast.
                bool sameCast = _reservedBy == actor && _reservedToken == token && _reserveUntil >= Time.time; if (!_seenReservations.TryGetValue(sender, out ReservationStamp previous)) { previous = new ReservationStamp(); _seenReservations[sender] = previous; } if (Time.time < previous.Next) return; previous.Next = Time.time + 0.2f; previous.Seen = Time.time; previous.Caster = actor; bool replay = token <= previous.Token; bool granted = receiverVisible && (sameCast || (!Busy && !replay));
                // Only a new grant stores the token and opens a two-second reservation; each
                // Reserve past the rate limit gets a Ready reply carrying the verdict.
                if (granted && !sameCast) { previous.Token = token; previous.Seen = Time.time; previous.Caster = actor; _reservedBy = actor; _reservedToken = token; _reserveUntil = Time.time + 2f; } Send(caster, Operation.Ready, _body.GetZDOID(), token, granted); return;
            }
            if (operation == Operation.Commit)
            {
                // If the ZDO already holds this caster and token, the Commit is a retry after a
                // lost reply and is granted again with the stored expiry.
                ZDO zdo = _view.GetZDO(); bool sameCast = zdo.GetZDOID(CasterKey) == actor && zdo.GetLong(TokenKey) == token;
                // A new commit needs the live reservation from the same caster and token, and a
                // finite duration above zero and at most 28 seconds.
                bool granted = receiverVisible && (sameCast || (_reservedBy == actor && _reservedToken == token && _reserveUntil >= Time.time && LifeTransferRules.FinitePositive(duration) && duration <= 28f && !ReceiverBusy));
                // The expiry is network time in milliseconds: 1000.5 seconds now plus a 20-second
                // duration gives 1020500. The reservation is consumed so it cannot back a second
                // commit.
                if (granted && !sameCast) { ZDO assigned = _view.GetZDO(); assigned.Set(CasterKey, actor); assigned.Set(TokenKey, token); assigned.Set(ExpiryKey, (long)((ZNet.instance.GetTimeSeconds() + duration) * 1000d)); _reservedBy = ZDOID.None; _reserveUntil = 0f; }
                Send(caster, Operation.Committed, _body.GetZDOID(), token, granted, expires: granted ? _view.GetZDO().GetLong(ExpiryKey) : 0L);
            }
        }
        /// <summary>
        /// Forgets peers silent for at least 60 seconds, but only when their recorded caster is
        /// gone or now owned by another peer. Keys are collected first because the dictionary
        /// cannot be changed while it is enumerated.
        /// </summary>
        private void PurgeReservations(){ _expiredSenders.Clear(); foreach(var pair in _seenReservations){ if(Time.time-pair.Value.Seen<60f)continue; GameObject caster=ZNetScene.instance.FindInstance(pair.Value.Caster); Character castingBody=caster==null?null:caster.GetComponent<Character>(); if(castingBody==null||castingBody.GetOwner()!=pair.Key)_expiredSenders.Add(pair.Key); } for(int i=0;i<_expiredSenders.Count;i++)_seenReservations.Remove(_expiredSenders[i]); }
        /// <summary>
        /// Reports the caster linked to this victim, only on the victim's owner. Any failed check,
        /// including an expired lease or the caster having been out of range for a second, clears
        /// the link and returns false with caster null.
        /// </summary>
        internal static bool TryReceiver(Character victim, out Player caster)
        {
            caster = null; VitalLinkAuthority authority = Endpoint(victim); if (authority == null || authority._view == null || !authority._view.IsValid() || !authority._view.IsOwner() || !authority.ReceiverBusy) return false; ZDO zdo = authority._view.GetZDO(); GameObject casterObject = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo.GetZDOID(CasterKey)); caster = casterObject == null ? null : casterObject.GetComponent<Player>(); if (!Allows(caster, victim) || ZNet.instance.GetTimeSeconds() * 1000.0 >= zdo.GetLong(ExpiryKey) || authority._outside >= 1f) { authority.ClearReceiver(); caster = null; return false; } return true;
        }
        /// <summary>
        /// Echoes the stored token and expiry back to the caster so it can match the link and
        /// complete a commit whose reply was lost.
        /// </summary>
        internal static void NotifyUsed(Character victim, Player caster) { ZDO zdo = victim.GetComponent<ZNetView>().GetZDO(); Send(caster, Operation.Used, victim.GetZDOID(), zdo.GetLong(TokenKey), expires: zdo.GetLong(ExpiryKey)); }
        /// <summary>
        /// Only the owner writes. Resetting _outside keeps a later link from inheriting the old
        /// out-of-range time.
        /// </summary>
        private void ClearReceiver() { if (_view == null || !_view.IsValid() || !_view.IsOwner()) return; _view.GetZDO().Set(CasterKey, ZDOID.None); _view.GetZDO().Set(TokenKey, 0L); _view.GetZDO().Set(ExpiryKey, 0L); _outside = 0f; }
        /// <summary>
        /// Receiver-side range watch that mirrors the caster's session check: once the linked
        /// caster has been beyond 20 units for a full second of consecutive fixed steps, the link
        /// is cleared and the caster is sent Ended.
        /// </summary>
        private void FixedUpdate()
        {
            if (_view == null || !_view.IsValid() || !_view.IsOwner() || !ReceiverBusy) return; if (!TryReceiver(_body, out Player caster)) return;
            // The token is read before ClearReceiver because clearing zeroes it, and Ended must
            // carry the token the caster still holds.
            _outside = Vector3.SqrMagnitude(caster.transform.position - transform.position) > 20f * 20f ? _outside + Time.fixedDeltaTime : 0f; if (_outside < 1f) return; long token = _view.GetZDO().GetLong(TokenKey); ClearReceiver(); Send(caster, Operation.Ended, _body.GetZDOID(), token);
        }
        /// <summary>
        /// Disabling the body ends both roles: the outgoing link is cancelled and any incoming link
        /// is cleared.
        /// </summary>
        private void OnDisable() { Cancel(); ClearReceiver(); }
    }
}
