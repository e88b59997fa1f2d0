/*
 * Holds server-side approvals of travel requests and completes them when the traveling client
 * reports success. CircleNetwork calls Approve with the request's receipt, storing the destination
 * and the followers still near the player; the client later calls Send with the same receipt after
 * its teleport is accepted. ReceiveCommit matches receipt, sender, world and a 30 s window,
 * removes the approval, notifies the public API and broadcasts the follower list. Each peer moves
 * only the followers it owns that a provider confirms are following that player, then hands their
 * ownership to the traveler's peer.
 */
using System;
using System.Collections.Generic;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Circles;
using UnityEngine;

namespace PRIRONOR.Teleport.Travel
{
    internal static class CircleTravelCommit
    {
        private const string CommitRpc = "MT_Teleport_Commit_v2", MoveRpc = "MT_Teleport_Followers_v2";
        /// <summary>
        /// Approvals keyed by receipt; each can be committed at most once.
        /// </summary>
        private static readonly Dictionary<string, Approval> Approvals = new Dictionary<string, Approval>();
        /// <summary>
        /// Followers must be within 40 m of the player when the approval is made.
        /// </summary>
        private const float FollowerRange = 40f;
        private static ZRoutedRpc _router;

        /// <summary>
        /// Called from CircleNetwork.Register for each new router.
        /// </summary>
        internal static void Register(ZRoutedRpc router)
        { _router = router; router.Register<string>(CommitRpc, ReceiveCommit); router.Register<ZPackage>(MoveRpc, ReceiveMove); }
        internal static void Reset() { Approvals.Clear(); _router = null; }

        internal static void Approve(long sender, ZDOID player, long playerId, string receipt,
            CircleInfo destination, bool scroll, List<ZDOID> followers)
        {
            // At 128 pending approvals, expired ones are pruned first; if the table is still full,
            // the approval is dropped and a later commit for it does nothing.
            if (Approvals.Count >= 128) PruneExpired();
            if (Approvals.Count >= 128) return;
            Approval a = new Approval { Player = player, PlayerId = playerId, Sender = sender,
                World = ZNet.instance.GetWorldUID(), At = Time.unscaledTime, Destination = destination, Scroll = scroll };
            ZDO owner = ZDOMan.instance.GetZDO(player);
            // A candidate is kept only if it exists, is not the player, is alive, lies within 40 m
            // (compared squared, 1600) and is not a duplicate.
            for (int i = 0; owner != null && followers != null && i < followers.Count; i++)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(followers[i]);
                if (zdo != null && zdo != owner && !zdo.GetBool(ZDOVars.s_dead) &&
                    (zdo.GetPosition() - owner.GetPosition()).sqrMagnitude <= FollowerRange * FollowerRange &&
                    !a.Followers.Contains(followers[i])) a.Followers.Add(followers[i]);
            }
            // A repeated receipt overwrites the earlier approval.
            Approvals[receipt] = a;
        }

        private static void PruneExpired()
        {
            // Expired means older than 30 s, the same window ReceiveCommit enforces.
            List<string> expired = new List<string>();
            foreach (KeyValuePair<string, Approval> entry in Approvals)
                if (Time.unscaledTime - entry.Value.At > 30f) expired.Add(entry.Key);
            for (int i = 0; i < expired.Count; i++) Approvals.Remove(expired[i]);
        }

        internal static void Send(string receipt)
        {
            if (ZNet.instance == null || _router == null) return;
            // The host handles its own commit in-process; clients route it to the server.
            if (ZNet.instance.IsServer()) ReceiveCommit(ZNet.GetUID(), receipt);
            else _router.InvokeRoutedRPC(CommitRpc, receipt);
        }

        private static void ReceiveCommit(long sender, string receipt)
        {
            // The commit must come from the same peer that was approved, in the same world, within
            // 30 s.
            if (!TeleportPlugin.Running || ZNet.instance == null || !ZNet.instance.IsServer() ||
                receipt == null || receipt.Length != 32 || !Approvals.TryGetValue(receipt, out Approval approval) ||
                approval.Sender != sender || approval.World != ZNet.instance.GetWorldUID() ||
                Time.unscaledTime - approval.At > 30f) return;
            ZDO player = ZDOMan.instance?.GetZDO(approval.Player);
            // The player must still be alive and owned by the sender; the approval is removed only
            // after these checks pass, so a rejected commit leaves it to expire.
            if (player == null || player.GetBool(ZDOVars.s_dead) || player.GetOwner() != sender) return;
            Approvals.Remove(receipt);
            TeleportApi.NotifyCommitted(approval.PlayerId, player.GetPosition(), approval.Destination,
                receipt, approval.Scroll);
            if (approval.Followers.Count == 0) return;
            // Layout read back in ReceiveMove: world, player id, sender as the new owner, arrival
            // 0.3 m up, rotation, count, ids.
            ZPackage package = new ZPackage();
            package.Write(approval.World);
            package.Write(approval.PlayerId);
            package.Write(sender);
            package.Write(approval.Destination.Position + Vector3.up * 0.3f);
            package.Write(approval.Destination.Rotation);
            package.Write(approval.Followers.Count);
            for (int i = 0; i < approval.Followers.Count; i++) package.Write(approval.Followers[i]);
            // Sent to every peer because only each follower's owner moves it.
            _router.InvokeRoutedRPC(ZRoutedRpc.Everybody, MoveRpc, package);
        }

        private static void ReceiveMove(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if (!TeleportPlugin.Running || net == null || package == null || package.Size() > 2048 ||
                (net.IsServer() ? sender != ZNet.GetUID() : net.GetServerPeer()?.m_uid != sender)) return;
            try
            {
                if (package.ReadLong() != net.GetWorldUID()) return;
                long playerId = package.ReadLong();
                long destinationOwner = package.ReadLong();
                Vector3 destination = package.ReadVector3();
                Quaternion rotation = package.ReadQuaternion();
                int count = package.ReadInt();
                // At most 64 ids are read from one packet.
                if (count < 0 || count > 64) return;
                IReadOnlyList<ITravelFollowerProvider> providers = TeleportApi.FollowerProviders;
                for (int i = 0; i < count; i++)
                {
                    GameObject gameObject = ZNetScene.instance?.FindInstance(package.ReadZDOID());
                    Character follower = gameObject != null ? gameObject.GetComponent<Character>() : null;
                    ZNetView view = gameObject != null ? gameObject.GetComponent<ZNetView>() : null;
                    // Followers that are missing, dead or not owned on this peer are skipped.
                    if (follower == null || follower.IsDead() || view == null || !view.IsValid() || !view.IsOwner()) continue;
                    ITravelFollowerProvider followerProvider = null;
                    for (int providerIndex = 0; providerIndex < providers.Count; providerIndex++)
                        if (providers[providerIndex].IsFollowing(follower, playerId)) { followerProvider = providers[providerIndex]; break; }
                    if (followerProvider == null) continue;
                    Vector3 origin = follower.transform.position;
                    // Followers are spread on a 2.5 m ring around the destination at equal angles;
                    // with 4 ids, index 1 sits at 90°. The packet index sets the angle, so skipped
                    // entries leave gaps.
                    Vector3 position = destination + Quaternion.Euler(0f, 360f * i / Mathf.Max(1, count), 0f) * Vector3.forward * 2.5f;
                    follower.transform.SetPositionAndRotation(position, rotation);
                    Rigidbody rb = follower.GetComponent<Rigidbody>();
                    if (rb != null) { rb.position = position; rb.rotation = rotation; rb.linearVelocity = Vector3.zero; }
                    ZDO zdo = view.GetZDO();
                    zdo.SetPosition(position); zdo.SetRotation(rotation);
                    followerProvider.Arrived(follower, origin, position);
                    // Ownership passes to the traveler's peer only after the provider callback has
                    // run on the current owner.
                    zdo.SetOwner(destinationOwner);
                }
            }
            catch (Exception e) { Debug.LogWarning("MT Teleport follower packet: " + e.GetType().Name); }
        }

        private sealed class Approval
        {
            internal ZDOID Player; internal long PlayerId, Sender, World; internal float At;
            internal CircleInfo Destination; internal bool Scroll;
            internal readonly List<ZDOID> Followers = new List<ZDOID>();
        }
    }
}
