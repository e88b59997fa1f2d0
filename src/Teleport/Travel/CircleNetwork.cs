/*
 * Runs a client-to-server request and reply exchange for three circle actions: activate (1),
 * travel (2) and sell (3). The client writes each request into a ZPackage tagged with a fresh
 * 32-character receipt, the world id and its player ZDO, and keeps the context in static pending
 * fields. The server checks ownership, distance and activation proof, changes the circle ZDO or
 * records a travel approval, and replies with the circle's data. A reply takes effect only if it
 * carries the pending receipt and world; the pending state is then cleared and discovery or travel
 * continues. Register runs on each new router and Reset clears session state, both driven by the
 * ZNetScene Awake and OnDestroy patches below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Persistence;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Rules;
using PRIRONOR.Teleport.UI;
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    internal static class CircleNetwork
    {
        private const string RequestRpc = "MT_Teleport_Request_v2";
        private const string ResponseRpc = "MT_Teleport_Response_v2";
        /// <summary>
        /// Server-side time of each sender's last accepted request, keyed by peer UID, used to drop
        /// requests that arrive within 0.15 s of the previous one.
        /// </summary>
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();
        private static ZRoutedRpc _router;
        /// <summary>
        /// Receipt of the one outstanding client request, null when there is none; the fields below
        /// keep that request's context so ReceiveResponse can continue with the same player,
        /// source, scroll and world.
        /// </summary>
        private static string _pending;
        private static Player _player;
        private static ItemDrop.ItemData _scroll;
        private static TeleportCircle _source;
        private static long _world;
        /// <summary>
        /// Unscaled time of the last send; a pending request blocks new ones for only 3 seconds.
        /// </summary>
        private static float _requestedAt;
        /// <summary>
        /// Cap on follower ids per request; the server rejects any count above it.
        /// </summary>
        private const int MaxFollowers = 16;
        /// <summary>
        /// Reused buffers, cleared around each request so no Character references outlive it.
        /// </summary>
        private static readonly List<Character> FollowerBuffer = new List<Character>();
        private static readonly List<ZDOID> FollowerIds = new List<ZDOID>();

        internal static void Register()
        {
            // Handlers are registered once per router instance; a new instance means a new
            // session, so state is reset before registering.
            if (ZRoutedRpc.instance == null || _router == ZRoutedRpc.instance) return;
            Reset();
            _router = ZRoutedRpc.instance;
            _router.Register<ZPackage>(RequestRpc, ReceiveRequest);
            _router.Register<ZPackage>(ResponseRpc, ReceiveResponse);
            // The commit and follower RPCs share this router.
            CircleTravelCommit.Register(_router);
        }

        internal static void CancelPending()
        {
            _pending = null; _player = null; _source = null; _scroll = null;
        }

        internal static void Reset()
        {
            CancelPending();
            LastRequest.Clear();
            CircleTravelCommit.Reset();
        }

        /// <summary>
        /// Action codes shared with ReceiveRequest: 1 activates, 2 travels, 3 sells; activate and
        /// sell target the circle itself, so its own Info is the destination.
        /// </summary>
        internal static bool Activate(Player player, TeleportCircle circle) =>
            Request(1, player, circle, circle.Info, null);

        internal static bool Sell(Player player, TeleportCircle circle) =>
            Request(3, player, circle, circle.Info, null);

        internal static bool Travel(Player player, TeleportCircle source, CircleInfo destination, ItemDrop.ItemData scroll) =>
            Request(2, player, source, destination, scroll);

        private static bool Request(int action, Player player, TeleportCircle source, CircleInfo destination,
            ItemDrop.ItemData scroll)
        {
            // Only the local, living player who is not already teleporting may send, and the
            // destination needs an id because the server looks the circle up by it.
            if (!TeleportPlugin.Running || player == null || player != Player.m_localPlayer ||
                player.IsDead() || player.IsTeleporting() || ZNet.instance == null ||
                destination == null || string.IsNullOrEmpty(destination.Id)) return false;
            ZNetView view = player.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            Register();
            if (_router == null) return false;
            // One request at a time: if one was sent at 10.0, a call at 12.5 is refused, while a
            // call at 13.1 overwrites the receipt so the older reply no longer matches.
            if (_pending != null && Time.unscaledTime - _requestedAt < 3f)
            {
                Debug.LogWarning("[MT.Teleport] Request ignored: previous one still pending.");
                return false;
            }
            // The receipt is a GUID in "N" format, 32 hex digits; the server checks that length
            // and later uses it as the commit key.
            _requestedAt = Time.unscaledTime; _pending = Guid.NewGuid().ToString("N");
            _player = player; _source = source; _scroll = scroll;
            _world = ZNet.instance.GetWorldUID();
            // Write order must match the reads in ReceiveRequest: action, receipt, world, player
            // ZDO, circle id, source ZDO (None without a source), scroll flag, follower count and
            // ids, destination position.
            ZPackage package = new ZPackage();
            package.Write(action); package.Write(_pending); package.Write(_world);
            package.Write(view.GetZDO().m_uid); package.Write(destination.Id);
            package.Write(source != null ? source.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None);
            package.Write(scroll != null);
            FollowerBuffer.Clear();
            // Followers are gathered only for travel; each provider appends characters to the
            // shared buffer.
            if (action == 2)
            {
                IReadOnlyList<ITravelFollowerProvider> providers = TeleportApi.FollowerProviders;
                for (int i = 0; i < providers.Count; i++) providers[i].Collect(player, FollowerBuffer);
            }
            FollowerIds.Clear();
            // Keeps at most 16 distinct valid ids in provider order; characters that map to None
            // are skipped.
            for (int i = 0; i < FollowerBuffer.Count && FollowerIds.Count < MaxFollowers; i++)
            {
                ZDOID id = FollowerId(FollowerBuffer[i]);
                if (id != ZDOID.None && !FollowerIds.Contains(id)) FollowerIds.Add(id);
            }
            package.Write(FollowerIds.Count);
            for (int i = 0; i < FollowerIds.Count; i++) package.Write(FollowerIds[i]);
            package.Write(destination.Position);
            FollowerBuffer.Clear();
            // The host rewinds the just-written package to position 0 and handles it in-process;
            // clients route it to the server.
            if (ZNet.instance.IsServer()) { package.SetPos(0); ReceiveRequest(ZNet.GetUID(), package); }
            else _router.InvokeRoutedRPC(RequestRpc, package);
            return true;
        }

        /// <summary>
        /// None for a null or dead character or one without a valid network view.
        /// </summary>
        private static ZDOID FollowerId(Character follower)
        {
            ZNetView view = follower != null && !follower.IsDead() ? follower.GetComponent<ZNetView>() : null;
            return view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
        }

        /// <summary>
        /// Per-player key on a circle ZDO; the id is formatted invariantly so every machine builds
        /// the same key.
        /// </summary>
        private static string ActivatedKey(long player) => "mt_teleport_activated_" +
            player.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Proof of activation is the flag an approved action 1 sets on the circle ZDO; player id 0
        /// never counts.
        /// </summary>
        internal static bool HasProof(ZDO circle, long playerId) =>
            circle != null && playerId != 0 && circle.GetBool(ActivatedKey(playerId));

        /// <summary>
        /// A ZDO counts as a circle when its prefab hash matches either of the two circle prefab
        /// names.
        /// </summary>
        private static bool IsCircle(ZDO zdo) => zdo != null && (
            zdo.GetPrefab() == "MT_PortalGremio".GetStableHashCode() ||
            zdo.GetPrefab() == "MT_CirculoAntiguo".GetStableHashCode());

        private static void ReceiveRequest(long sender, ZPackage package)
        {
            // Server only; packages over 1024 bytes are dropped before any parsing.
            if (!TeleportPlugin.Running || ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZDOMan.instance == null || package == null || package.Size() > 1024) return;
            // A request within 0.15 s of the same sender's last one is dropped; the table is wiped
            // once it reaches 64 senders, which forgets all their timestamps.
            float at; if (LastRequest.TryGetValue(sender, out at) && Time.unscaledTime - at < 0.15f) return;
            if (LastRequest.Count >= 64) LastRequest.Clear();
            LastRequest[sender] = Time.unscaledTime;
            try
            {
                int action = package.ReadInt(); string request = package.ReadString();
                long world = package.ReadLong(); ZDOID playerId = package.ReadZDOID();
                string circleId = package.ReadString(); ZDOID sourceId = package.ReadZDOID();
                bool scroll = package.ReadBool();
                int count = package.ReadInt();
                // The follower count is bounded to 0..16 before the list is sized from it.
                if (count < 0 || count > MaxFollowers) { Debug.LogWarning("[MT.Teleport] Request rejected: follower list."); return; }
                List<ZDOID> followers = new List<ZDOID>(count);
                for (int i = 0; i < count; i++) followers.Add(package.ReadZDOID());
                Vector3 snapshot = package.ReadVector3();
                // The receipt must have the 32-character shape Request produces, the world must
                // match and the action must be 1 to 3.
                if (request.Length != 32 || world != ZNet.instance.GetWorldUID() ||
                    action < 1 || action > 3)
                {
                    Debug.LogWarning("[MT.Teleport] Request rejected: wrong world or action."); return;
                }
                ZDO player = ZDOMan.instance.GetZDO(playerId);
                long local = player != null ? player.GetLong(ZDOVars.s_playerID) : 0;
                // The player ZDO must be owned by the sending peer, be alive and carry a nonzero
                // player id, which becomes the key for activation proof.
                if (player == null || player.GetOwner() != sender || player.GetBool(ZDOVars.s_dead) || local == 0)
                {
                    Debug.LogWarning("[MT.Teleport] Request rejected: player " + (player == null ? "not found" : "owner mismatch") + ".");
                    return;
                }
                Vector3 playerPosition = player.GetPosition();
                // The circle is looked up by id near the client's position snapshot; ids longer
                // than 64 characters leave it null, so IsCircle fails.
                ZDO circle = circleId.Length <= 64 ? CircleWorldSnapshot.Find(circleId, snapshot) : null;
                ZDO source = ZDOMan.instance.GetZDO(sourceId);
                // Squared distance; with no source it is infinity, so every range check fails.
                float sourceDistance = source != null ? (source.GetPosition() - playerPosition).sqrMagnitude : float.PositiveInfinity;
                // Activate and sell defer to TeleportTravelRules.CanInteract, passing whether
                // source and target are the same ZDO. Travel with a scroll needs only a real
                // target circle; without one, both must be circles and the player within 6 m of
                // the source (36 = 6²).
                bool ok = action == 1 || action == 3
                    ? TeleportTravelRules.CanInteract(action, source != null && source == circle, IsCircle(circle),
                        IsCircle(source), sourceDistance)
                    : scroll
                        ? IsCircle(circle)
                        : IsCircle(source) && IsCircle(circle) && sourceDistance <= 36f;
                if (!ok) Debug.LogWarning("[MT.Teleport] Request " + action + " invalid (distance² " + sourceDistance + ").");
                if (action == 1 && ok)
                {
                    // Marks this player's activation on the circle, and stores a first discoverer
                    // only while none is recorded (0).
                    circle.Set(ActivatedKey(local), true);
                    long discoverer = circle.GetLong("mt_circulo_primer_descubridor");
                    if (discoverer == 0) circle.Set("mt_circulo_primer_descubridor", TeleportTravelRules.FirstDiscoverer(discoverer, local));
                }
                else if (action == 2 && ok)
                {
                    // IsCurrentDestination judges the player-to-circle offset on x and z. Travel
                    // also needs proof on the target and, without a scroll, on the source.
                    Vector3 arrival = circle.GetPosition() - playerPosition;
                    ok = HasProof(circle, local) && (scroll || HasProof(source, local)) &&
                         !TeleportTravelRules.IsCurrentDestination(arrival.x, arrival.z);
                    // The approval keeps the receipt so the later commit from the same sender can
                    // be matched and followers moved.
                    if (ok) CircleTravelCommit.Approve(sender, playerId, local, request,
                        CircleWorldSnapshot.FromZdo(circle, circle.GetPrefab() == "MT_CirculoAntiguo".GetStableHashCode()),
                        scroll, followers);
                }
                else if (action == 3 && ok)
                    ok = TeleportCircle.TrySell(circle, local, playerPosition);
                // The reply echoes action, receipt and world for matching; circle fields follow
                // only on success, in the order ReceiveResponse reads them.
                ZPackage response = new ZPackage();
                response.Write(action); response.Write(request); response.Write(world); response.Write(ok);
                if (ok)
                {
                    CircleInfo d = CircleWorldSnapshot.FromZdo(circle, circle.GetPrefab() == "MT_CirculoAntiguo".GetStableHashCode());
                    response.Write(d.Id); response.Write(d.Position); response.Write(d.Rotation); response.Write(d.Name);
                    response.Write((int)d.Biome); response.Write(d.IsWorld); response.Write(d.IsCamp);
                    response.Write((int)d.Owner); response.Write(d.SellerId); response.Write(d.SaleOrder);
                }
                // Host requests are answered in-process after rewinding; other senders get a
                // routed reply addressed to them alone.
                if (sender == ZNet.GetUID()) { response.SetPos(0); ReceiveResponse(sender, response); }
                else _router.InvokeRoutedRPC(sender, ResponseRpc, response);
            }
            catch (Exception e) { Debug.LogWarning("[MT.Teleport] Rejected malformed request: " + e.GetType().Name); }
        }

        private static void ReceiveResponse(long sender, ZPackage package)
        {
            // Replies over 2048 bytes are dropped; on a client, only replies from the server peer
            // are accepted.
            if (ZNet.instance == null || package == null || package.Size() > 2048) return;
            if (!ZNet.instance.IsServer() && ZNet.instance.GetServerPeer()?.m_uid != sender) return;
            try
            {
                int action = package.ReadInt(); string request = package.ReadString();
                long world = package.ReadLong(); bool ok = package.ReadBool();
                Player player = _player;
                // Replies with another receipt or world, or for a different local player, are
                // ignored and leave the pending request in place.
                if (_pending != request || _world != world || world != ZNet.instance.GetWorldUID() || player == null || player != Player.m_localPlayer) return;
                TeleportCircle source = _source; ItemDrop.ItemData scroll = _scroll;
                // Context is copied and then cleared before acting, so the same reply cannot be
                // applied twice.
                CancelPending();
                if (!ok) { player.Message(MessageHud.MessageType.Center, Tr.Get("tele_invalid")); return; }
                // Argument order must match the write order in ReceiveRequest.
                CircleInfo info = new CircleInfo(package.ReadString(), package.ReadVector3(), package.ReadQuaternion(),
                    package.ReadString(), (Heightmap.Biome)package.ReadInt(), package.ReadBool(), package.ReadBool(),
                    (CircleOwner)package.ReadInt(), package.ReadLong(), package.ReadLong());
                if (action == 1)
                {
                    // Activation feedback plays only if the circle was not already activated
                    // before Remember; a refused Remember shows the invalid message.
                    bool wasActivated = CircleDiscovery.IsActivated(player, info.Id);
                    if (CircleDiscovery.Remember(player, info))
                    {
                        player.Message(MessageHud.MessageType.Center, Tr.Get("tele_circulo_discovered", info.Name));
                        if (!wasActivated) CircleActivationFeedback.Play(info.Position);
                    }
                    else player.Message(MessageHud.MessageType.Center, Tr.Get("tele_invalid"));
                }
                else if (action == 2) { CircleDiscovery.Remember(player, info); CircleTravel.Start(player, source, info, scroll, request); }
                else if (action == 3) CircleDiscovery.Remember(player, info);
            }
            catch (Exception e) { Debug.LogWarning("[MT.Teleport] Rejected malformed response: " + e.GetType().Name); }
        }
    }

    /// <summary>
    /// Registers the RPCs after each ZNetScene awakes, once a router exists.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class CircleRpcRegistration
    {
        private static void Postfix() => CircleNetwork.Register();
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    internal static class CircleSessionEnd
    {
        /// <summary>
        /// Before the scene is torn down, cancels travel and clears network, map pin and discovery
        /// state so nothing carries into the next session.
        /// </summary>
        private static void Prefix()
        {
            CircleTravel.Cancel(); CircleNetwork.Reset(); CircleMapPins.Reset();
            CircleDiscovery.Reset();
        }
    }
}
