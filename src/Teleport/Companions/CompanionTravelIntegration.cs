/*
 * Lets companions follow a player through teleports by registering with the teleport API while
 * enabled and passing every follower query on to NpcTravelApi.
 */
using System.Collections.Generic;
using BepInEx;
using PRIRONOR.Companions.Public;
using PRIRONOR.Teleport.Public;
using UnityEngine;

namespace PRIRONOR.Teleport.Companions
{
    [BepInPlugin("elriren.mt.teleport.companions", "MT Teleport Companions", "0.1.0")]
    [BepInDependency("elriren.mt.teleport", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("elriren.mt.companions", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class CompanionTravelIntegration : BaseUnityPlugin, ITravelFollowerProvider
    {
        private System.IDisposable _lease;
        private void OnEnable() => _lease = TeleportApi.RegisterFollowers(this);
        /// <summary>
        /// Disposing the lease unregisters the provider, and nulling it stops a second disable from
        /// disposing it again.
        /// </summary>
        private void OnDisable() { _lease?.Dispose(); _lease = null; }
        public void Collect(Player leader, List<Character> followers) => NpcTravelApi.Collect(leader, followers);
        public bool IsFollowing(Character follower, long leaderId) => NpcTravelApi.IsFollowing(follower, leaderId);
        public void Arrived(Character follower, Vector3 from, Vector3 destination) => NpcTravelApi.Arrived(follower, from, destination);
    }
}
