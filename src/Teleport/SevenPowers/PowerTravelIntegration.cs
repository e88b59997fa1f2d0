/*
 * Makes Orsted NPCs ordered to follow a player travel with that player through teleports,
 * registering as a follower provider only while the plugin is enabled.
 */
using System.Collections.Generic;
using BepInEx;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.Teleport.Public;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PRIRONOR.Teleport.SevenPowers
{
    [BepInPlugin("elriren.mt.teleport.sevenpowers", "MT Teleport Seven Powers", "0.1.0")]
    [BepInDependency("elriren.mt.sevenpowers", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("elriren.mt.teleport", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class PowerTravelIntegration : BaseUnityPlugin, ITravelFollowerProvider
    {
        private System.IDisposable _lease;
        private void OnEnable() => _lease = TeleportApi.RegisterFollowers(this);
        private void OnDisable() { _lease?.Dispose(); _lease = null; }
        public void Collect(Player leader, List<Character> followers)
        {
            if (leader == null) return;
            var all = Character.GetAllCharacters();
            // Scans every live character and keeps those whose OrstedBrain is on Follow with this
            // leader's player ID; a null leader adds nothing.
            for (int i = 0; i < all.Count; i++) if (all[i] != null && !all[i].IsDead() && IsFollowing(all[i], leader.GetPlayerID())) followers.Add(all[i]);
        }
        public bool IsFollowing(Character follower, long leaderId)
        {
            var brain = follower != null ? follower.GetComponent<OrstedBrain>() : null;
            // Characters without an OrstedBrain never count as following.
            return brain != null && brain.Order == OrstedOrder.Follow && brain.LeaderPlayerId == leaderId;
        }
        /// <summary>
        /// Does nothing after a follower arrives.
        /// </summary>
        public void Arrived(Character follower, Vector3 from, Vector3 destination) { }
    }
}
