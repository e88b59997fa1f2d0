/*
 * Keeps track, on the server, of the companion ZDOs that each player's client registers, and moves
 * them away or back as their leader leaves or comes near. The client keeps a per-world list of its
 * companion ids in the local player's custom data. It sends that list a few seconds after the
 * local player appears, then again every ResendEvery seconds while ids are still pending. Every
 * CheckEvery seconds the server refreshes leader presence from the connected peers. It then
 * retires companions whose leader has not been seen for DisconnectSeconds, and wakes retired or
 * far-off following companions beside a present leader. SummonFar follows a separate request path
 * that the server checks against the leader's own peer. Registry, Players and SlotsUsed are server
 * state shared by both paths.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PRIRONOR.Companions.Runtime;
using PRIRONOR.Companions.World;
using UnityEngine;

namespace PRIRONOR.Companions.Party
{
    /// <summary>
    /// Registro en el servidor de los aventureros que siguen a un jugador. Si el líder se
    /// desconecta, se retiran a un limbo; cuando vuelve o quedan lejos de él, despiertan
    /// a su lado. Cada cliente guarda por mundo la lista de sus aventureros y la reenvía.
    /// </summary>
    internal static class CompanionRetreat
    {
        /// <summary>
        /// Routed to the companion's ZDO at its owner when the server asks an owning client to
        /// retire it.
        /// </summary>
        internal const string RetreatRpc = "MT_NpcDescanso";
        private const string RegistryRpc = "MT_NpcRegistro";
        private const string SummonRpc = "MT_CompanionSummonFar_v2";
        private const string ListKey = "mt_descanso";
        /// <summary>
        /// A leader whose presence is older than this many seconds counts as gone.
        /// </summary>
        private const float DisconnectSeconds = 8f;
        private const float CheckEvery = 2f;
        private const float ResendEvery = 15f;
        /// <summary>
        /// Compared squared (25600) against the distance between a following companion and its
        /// leader.
        /// </summary>
        private const float FarRecovery = 160f;
        /// <summary>
        /// Caps how many ids are read or written per package and per saved list.
        /// </summary>
        private const int MaxIds = 64;
        internal static readonly Vector3 Limbo = new Vector3(-40000f, 5000f, -40000f);
        /// <summary>
        /// Hash of the key that holds the player id inside a player character ZDO.
        /// </summary>
        private static readonly int PlayerIdHash = "playerID".GetStableHashCode();
        /// <summary>
        /// Ids that the local player registered this session.
        /// </summary>
        private static readonly HashSet<ZDOID> Known = new HashSet<ZDOID>();
        /// <summary>
        /// Ids loaded from the saved list that have not been registered again since the local
        /// player changed.
        /// </summary>
        private static readonly HashSet<ZDOID> Pending = new HashSet<ZDOID>();
        /// <summary>
        /// Server-side set of companion ZDOs to check on each ServerTick.
        /// </summary>
        private static readonly HashSet<ZDOID> Registry = new HashSet<ZDOID>();
        /// <summary>
        /// Snapshot of Registry, so that ServerTick can remove entries while it walks them.
        /// </summary>
        private static readonly List<ZDOID> Walk = new List<ZDOID>(32);
        private static readonly Dictionary<long, Presence> Players = new Dictionary<long, Presence>();
        /// <summary>
        /// Remembers each peer's player id, so presence is still refreshed while that peer has no
        /// readable character ZDO.
        /// </summary>
        private static readonly Dictionary<long, long> PlayerOfPeer = new Dictionary<long, long>();
        /// <summary>
        /// Number of wakes per leader in the current pass, used as the formation slot index.
        /// </summary>
        private static readonly Dictionary<long, int> SlotsUsed = new Dictionary<long, int>();
        /// <summary>
        /// Gives OnSummon access to every ZDO the ZDOMan holds, so it can find companions by leader
        /// and id.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> WorldObjects =
            AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
        private static Player _player;
        private static float _sendFirstAt, _sendAgainAt, _checkAt;
        /// <summary>
        /// The router the handlers were registered on. A new instance means a new session, so
        /// server state is cleared and the handlers are registered again.
        /// </summary>
        private static ZRoutedRpc _router;

        internal static void RegisterRpc()
        {
            ZRoutedRpc r = ZRoutedRpc.instance;
            if (r == null || r == _router) return;
            Registry.Clear(); Players.Clear(); PlayerOfPeer.Clear(); _player = null;
            r.Register<ZPackage>(RegistryRpc, OnRegister);
            r.Register<ZPackage>(SummonRpc, OnSummon);
            _router = r;
        }

        internal static void Tick(float now)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            ClientTick(now);
            // Clients and the host both run the client side; only the server also runs the checks.
            if (ZNet.instance.IsServer()) ServerTick(now);
        }

        /// <summary>Registra el ZDO en el servidor y lo guarda en la lista del jugador local.</summary>
        internal static void Register(ZDOID id)
        {
            if (id == ZDOID.None) return;
            // Registers right away, whether or not the id was already known.
            Send(Single(id));
            Pending.Remove(id);
            // Writes the saved list only when the id is new to Known.
            if (Known.Add(id)) SaveList();
        }

        /// <summary>
        /// Builds a registration package in the same count-then-ids format that OnRegister reads.
        /// </summary>
        private static ZPackage Single(ZDOID id)
        { ZPackage p = new ZPackage(); p.Write(1); p.Write(id); return p; }

        private static void ClientTick(float now)
        {
            Player p = Player.m_localPlayer;
            // A change of local player, including to null, drops both sets so that ids do not
            // carry over between characters.
            if (p != _player)
            {
                _player = p; Known.Clear(); Pending.Clear();
                if (p == null) return;
                LoadList(p, Pending);
                // The first send waits 3 seconds, and repeats follow every ResendEvery seconds.
                _sendFirstAt = now + 3f; _sendAgainAt = now + ResendEvery;
            }
            // Pending only shrinks through Register, so the saved ids are resent until each one is
            // registered again.
            if (p == null || Pending.Count == 0) return;
            // _sendFirstAt is set to 0 once the delayed first send has been made.
            if (_sendFirstAt > 0f && now >= _sendFirstAt) { _sendFirstAt = 0f; SendPending(); }
            if (now >= _sendAgainAt) { _sendAgainAt = now + ResendEvery; SendPending(); }
        }

        private static void SendPending()
        {
            ZPackage p = new ZPackage();
            p.Write(Pending.Count);
            foreach (ZDOID id in Pending) p.Write(id);
            Send(p);
        }

        private static void Send(ZPackage package)
        {
            // On the host the package is handled in place, with sender 0.
            if (ZNet.instance.IsServer())
            {
                package.SetPos(0);
                // Writing left the read position at the end, so the package is rewound first.
                OnRegister(0L, package);
                return;
            }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RegistryRpc, package);
        }

        private static string Key()
        {
            long world = ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
            // Without a world uid the key is null, and nothing is loaded or saved. For world 123
            // the key is "mt_descanso_123".
            return world != 0L ? ListKey + "_" + world.ToString(CultureInfo.InvariantCulture) : null;
        }

        private static void LoadList(Player player, HashSet<ZDOID> into)
        {
            string key = Key(); string raw;
            if (key == null || !player.m_customData.TryGetValue(key, out raw) || string.IsNullOrEmpty(raw)) return;
            // A corrupt or short list clears every id read from it, so a partial list is never
            // used.
            try
            {
                ZPackage l = new ZPackage(raw);
                int count = l.ReadInt();
                // Reads at most min(count, 64) ids, whatever count the data claims.
                for (int i = 0; i < count && i < MaxIds; i++) into.Add(l.ReadZDOID());
            }
            catch { into.Clear(); }
        }

        private static void SaveList()
        {
            Player p = _player; string key = Key();
            if (p == null || key == null) return;
            // Counts the union of Known and Pending so that the header matches the ids written
            // below.
            int count = Known.Count;
            foreach (ZDOID id in Pending) if (!Known.Contains(id)) count++;
            // An empty union removes the key instead of saving a zero count.
            if (count == 0) { p.m_customData.Remove(key); return; }
            ZPackage l = new ZPackage();
            l.Write(count);
            foreach (ZDOID id in Known) l.Write(id);
            foreach (ZDOID id in Pending) if (!Known.Contains(id)) l.Write(id);
            p.m_customData[key] = l.GetBase64();
        }

        private static void OnRegister(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            try
            {
                int count = package.ReadInt();
                // A negative count reads nothing.
                for (int i = 0; i < count && i < MaxIds; i++)
                {
                    ZDOID id = package.ReadZDOID();
                    // Registry is a set, so repeated registrations are absorbed.
                    if (id != ZDOID.None) Registry.Add(id);
                }
            }
            catch (System.Exception e)
            {
                // Ids read before the failure stay registered.
                UnityEngine.Debug.LogWarning("MT Companions: incomplete retreat registration ignored. " + e.Message);
            }
        }

        private static void ServerTick(float now)
        {
            // Runs at most once per CheckEvery seconds, and skips while nothing is registered.
            if (now < _checkAt || Registry.Count == 0 || ZDOMan.instance == null) return;
            _checkAt = now + CheckEvery;
            UpdatePresences(now);
            SlotsUsed.Clear(); Walk.Clear(); Walk.AddRange(Registry);
            for (int i = 0; i < Walk.Count; i++)
            {
                ZDOID id = Walk[i];
                ZDO zdo = ZDOMan.instance.GetZDO(id);
                // A missing ZDO also yields leader 0, so zdo is not null past the next line.
                long leaderId = zdo != null ? zdo.GetLong(CompanionKeys.Leader, 0L) : 0L;
                if (leaderId == 0L) { Registry.Remove(id); continue; }
                // Present means the leader was seen within the last 8 seconds on any peer, or as
                // the host's own player.
                Presence leader; bool present = Players.TryGetValue(leaderId, out leader) && now - leader.Seen < DisconnectSeconds;
                if (zdo.GetBool(CompanionKeys.Retired, false))
                {
                    // A retired companion stays registered until its leader is present with a
                    // known position.
                    if (present && leader.HasPosition) Wake(zdo, leader, leaderId);
                    continue;
                }
                // A companion that stopped following is no longer tracked.
                if (!zdo.GetBool(CompanionKeys.Following, false)) { Registry.Remove(id); continue; }
                if (!present) { Retire(zdo); continue; }
                if (!leader.HasPosition) continue;
                // Companions within 160 units of their leader are left alone.
                if ((zdo.GetPosition() - leader.Position).sqrMagnitude <= FarRecovery * FarRecovery) continue;
                // A companion instantiated on the server is skipped here, even when it is far
                // away.
                if (ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo) != null) continue;
                Wake(zdo, leader, leaderId);
            }
        }

        /// <summary>Pide al servidor que traiga junto al líder a los aventureros indicados.</summary>
        internal static void SummonFar(long leaderId, List<long> ids)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null || ids == null || ids.Count == 0) return;
            ZPackage p = new ZPackage();
            p.Write(leaderId);
            // Ids after the 64th are dropped.
            int count = Mathf.Min(ids.Count, MaxIds);
            p.Write(count);
            for (int i = 0; i < count; i++) p.Write(ids[i]);
            // The host handles the request in place, with its own session as sender, so the peer
            // check below can match its own presence.
            if (ZNet.instance.IsServer()) { p.SetPos(0); OnSummon(ZDOMan.GetSessionID(), p); return; }
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, p);
        }

        private static void OnSummon(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || package == null) return;
            HashSet<long> ids = new HashSet<long>();
            long leaderId; Presence leader;
            try
            {
                leaderId = package.ReadLong();
                int count = package.ReadInt();
                for (int i = 0; i < count && i < MaxIds; i++) ids.Add(package.ReadLong());
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("MT Companions: incomplete summon ignored. " + e.Message);
                return;
            }
            // A sender of 0 is treated as the server's own session.
            if (sender == 0L) sender = ZDOMan.GetSessionID();
            // Refreshes presence now instead of waiting for ServerTick, so the peer and position
            // checks use current data.
            UpdatePresences(Time.time);
            // Only the peer currently bound to the leader's player id can summon that leader's
            // companions.
            if (leaderId == 0L || ids.Count == 0 || !Players.TryGetValue(leaderId, out leader) ||
                leader.Peer != sender || !leader.HasPosition) return;
            // Summoned companions take formation slots from 0 again.
            SlotsUsed.Remove(leaderId);
            Dictionary<ZDOID, ZDO> objects = WorldObjects.Invoke(ZDOMan.instance);
            foreach (ZDO zdo in objects.Values)
            {
                if (zdo == null || zdo.GetLong(CompanionKeys.Leader, 0L) != leaderId) continue;
                // Both the leader and the companion's own id must match one of the requested ids.
                if (!ids.Contains(zdo.GetLong(CompanionKeys.Id, 0L))) continue;
                // El servidor toma la identidad para liberar la instancia lejana antes de revivir.
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(CompanionKeys.Following, true);
                zdo.Set(CompanionKeys.Anchored, false);
                zdo.Set(CompanionKeys.Resting, false);
                Wake(zdo, leader, leaderId);
                // Keeps the summoned companion under ServerTick's checks.
                Registry.Add(zdo.m_uid);
            }
        }

        private static void UpdatePresences(float now)
        {
            // Only players whose character ZDO is read in this pass get HasPosition set again.
            foreach (Presence old in Players.Values) old.HasPosition = false;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer peer = peers[i];
                if (peer == null) continue;
                ZDO player = peer.m_characterID != ZDOID.None ? ZDOMan.instance.GetZDO(peer.m_characterID) : null;
                long playerId = player != null ? player.GetLong(PlayerIdHash, 0L) : 0L;
                // Without a character ZDO, the remembered player id keeps the leader's Seen time
                // fresh but gives no position.
                if (playerId != 0L) PlayerOfPeer[peer.m_uid] = playerId;
                else if (!PlayerOfPeer.TryGetValue(peer.m_uid, out playerId)) continue;
                Presence value = Present(playerId, peer.m_uid, now);
                if (player != null)
                {
                    value.Position = player.GetPosition(); value.Rotation = player.GetRotation();
                    value.HasPosition = true;
                }
            }
            Player local = Player.m_localPlayer;
            // Dedicated servers have no local player to record.
            if (!ZNet.instance.IsDedicated() && local != null && local.GetPlayerID() != 0L)
            {
                // Presencia del jugador local del anfitrión, sin esperar a su peer.
                Presence value = Present(local.GetPlayerID(), ZDOMan.GetSessionID(), now);
                value.Position = local.transform.position; value.Rotation = local.transform.rotation; value.HasPosition = true;
            }
        }

        private static Presence Present(long pid, long peer, float now)
        {
            Presence p;
            // One Presence per player id is created on first sight and reused after that.
            if (!Players.TryGetValue(pid, out p)) { p = new Presence(); Players[pid] = p; }
            p.Peer = peer; p.Seen = now; return p;
        }

        /// <summary>
        /// There are three paths. The owner's local instance retires itself, a connected remote
        /// owner is asked by RPC, or else the server takes the ZDO and parks it in Limbo.
        /// </summary>
        private static void Retire(ZDO zdo)
        {
            long owner = zdo.GetOwner();
            long session = ZDOMan.GetSessionID();
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            CompanionNpc local = view != null ? view.GetComponent<CompanionNpc>() : null;
            if (local != null && local.IsOwner) { local.GoToRetreat(); return; }
            // Si el propietario sigue conectado, el retiro lo hace él; no cambia la propiedad.
            if (owner != 0L && owner != session && ZNet.instance.GetPeer(owner) != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, RetreatRpc);
                return;
            }
            zdo.SetOwner(session);
            zdo.Set(CompanionKeys.Retired, true);
            zdo.SetPosition(Limbo);
        }

        private static void Wake(ZDO zdo, Presence leader, long leaderId)
        {
            // The slot index is the count before the increment, so the first wake for a leader
            // uses slot 0, the next slot 1, and so on.
            int used; SlotsUsed.TryGetValue(leaderId, out used); SlotsUsed[leaderId] = used + 1;
            float side, back;
            PartyRules.SlotOffset(used, 2.5f, out side, out back);
            // The side and back offsets turn with the leader's facing, and the point is lifted 0.5
            // units. For example, (side 2.5, back 0) points to the leader's right, whichever way
            // the leader faces.
            Vector3 pos = leader.Position + leader.Rotation * new Vector3(side, 0f, back) + Vector3.up * 0.5f;
            // El servidor toma la propiedad para escribir el despertar y luego la cede al cliente del líder.
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(CompanionKeys.Retired, false);
            zdo.Set(CompanionKeys.Waking, true);
            zdo.SetPosition(pos);
            // The leader's client becomes the owner that acts on Waking.
            zdo.SetOwner(leader.Peer);
        }

        /// <summary>
        /// The last known state of a player: its peer, when it was seen, and its position when one
        /// was read.
        /// </summary>
        private sealed class Presence { internal long Peer; internal Vector3 Position; internal Quaternion Rotation; internal float Seen; internal bool HasPosition; }
    }
}
