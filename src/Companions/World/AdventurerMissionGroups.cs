/*
 * Runs on the server and spawns small adventurer parties at the edge of placed locations whose
 * prefab names match AdventurerGroupRules.Places, checking every 20 seconds. Update gathers player
 * positions and takes the seasonal chance from the world calendar. For each matching location it
 * requires a player in the 60–150 m band with none closer, throttles attempts per rounded XZ cell,
 * rolls the chance and skips locations with a group already nearby. Create then picks rank and
 * size, places members at the edge facing the location, and writes group id, rank, leader flag and
 * anchor to each member's ZDO.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Companions.World
{
    // Decide onde, quando e quem; a célula XZ e o cooldown pertencem à aventura, não ao bioma.
    internal sealed class AdventurerMissionGroups : MonoBehaviour
    {
        /// <summary>
        /// ZDO key holding a member's group id. GroupNear treats any nonzero value as membership.
        /// </summary>
        internal static readonly int GroupKey = "mt_grupo_mision".GetStableHashCode();
        private const float Every = 20f;
        private const float ExistingRadius = 120f;
        private const float EdgeMargin = 10f;
        /// <summary>
        /// Maps a location's rounded XZ cell to the Time.time of its last attempt.
        /// </summary>
        private readonly Dictionary<Vector2i, float> _tried = new Dictionary<Vector2i, float>();
        private readonly List<Vector3> _players = new List<Vector3>(16);
        private float _next;

        private void Update()
        {
            if (Time.time < this._next) return;
            // The next tick is scheduled before the server and calendar checks, so clients and
            // early returns also wait 20 s.
            this._next = Time.time + Every;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null ||
                ZNetScene.instance == null || !Foundation.Kernel.MTFoundationPlugin.TryGetWorldCalendar(out var calendar))
                return;
            this._players.Clear();
            if (Player.m_localPlayer != null)
                this._players.Add(Player.m_localPlayer.transform.position);
            foreach (var peer in ZNet.instance.GetPeers())
                if (peer != null) this._players.Add(peer.m_refPos);
            if (this._players.Count == 0) return;
            var date = calendar.CurrentDate;
            var chance = AdventurerGroupRules.Chance(0.35f, (int)date.Season, date.Day);
            // Chance is zero during the grace days, so no location is considered and no cell gets
            // marked.
            if (chance <= 0f) return;
            foreach (var inst in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (!inst.m_placed || inst.m_location == null ||
                    !AdventurerGroupRules.Matches(inst.m_location.m_prefabName, AdventurerGroupRules.Places)) continue;
                if (!this.PlayerBetween(inst.m_position, out var source)) continue;
                // Positions rounded to whole metres key the cooldown, so each location instance
                // has its own entry.
                var cell = new Vector2i(Mathf.RoundToInt(inst.m_position.x), Mathf.RoundToInt(inst.m_position.z));
                if (this._tried.TryGetValue(cell, out var at) && Time.time - at < AdventurerGroupRules.RetryMinutes * 60f) continue;
                // The attempt is recorded before the chance roll, so a failed roll or a nearby
                // group still blocks this location for 30 minutes.
                this._tried[cell] = Time.time;
                if (Random.value > chance || GroupNear(inst.m_position)) continue;
                // The radius is at least 12 m, which puts the spawn point at least 22 m from the
                // location centre.
                Create(inst.m_position, Mathf.Max(inst.m_location.m_exteriorRadius, 12f),
                    source);
            }
        }

        /// <summary>
        /// Any player closer than MinimumDistance vetoes the location outright. Otherwise the last
        /// player in list order within MaximumDistance is returned. Example: players at 100 m and
        /// 140 m give true with the 140 m one, while any player at 50 m gives false.
        /// </summary>
        private bool PlayerBetween(Vector3 p, out Vector3 found)
        {
            found = Vector3.zero;
            var any = false;
            for (var i = 0; i < this._players.Count; i++)
            {
                var d = new Vector2(this._players[i].x - p.x, this._players[i].z - p.z).magnitude;
                if (d < AdventurerGroupRules.MinimumDistance) return false;
                if (d <= AdventurerGroupRules.MaximumDistance)
                {
                    found = this._players[i];
                    any = true;
                }
            }
            return any;
        }

        /// <summary>
        /// Scratch list shared by every GroupNear call.
        /// </summary>
        private static readonly List<Character> GroupNearby = new List<Character>();

        private static bool GroupNear(Vector3 p)
        {
            PRIRONOR.Foundation.Public.Npc.NpcNeighborhood.Gather(p, ExistingRadius, GroupNearby);
            var hits = GroupNearby;
            for (var i = 0; i < hits.Count; i++)
            {
                var c = hits[i];
                // Distance is re-checked in 3D against 120² = 14400, and dead or destroyed
                // characters are ignored.
                if (c == null || c.IsDead() || (c.transform.position - p).sqrMagnitude > ExistingRadius * ExistingRadius) continue;
                var z = c.GetComponent<ZNetView>();
                // A valid network view with a nonzero GroupKey means a party already exists here.
                if (z != null && z.IsValid() && z.GetZDO().GetInt(GroupKey, 0) != 0) return true;
            }
            return false;
        }

        // A party and its shared anchor are one decision.
        internal static int Create(Vector3 village, float radius, Vector3 from)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MT_Aventurero") : null;
            var biome = WorldGenerator.instance != null ? AdventurerGroupRules.BiomeRank((int)WorldGenerator.instance.GetBiome(village)) : -1;
            // Without the adventurer prefab, or with an unranked biome, no party is created and 0
            // is returned.
            if (prefab == null || biome < 0) return 0;
            var rank = AdventurerGroupRules.GroupRank(biome, Random.value, AdventurerGroupRules.WeakChance);
            // Sai pela borda voltada para o jogador que encontrou o local.
            var outward = from - village; outward.y = 0f;
            // If the player stands almost on the centre (squared offset ≤ 0.01), world forward is
            // used instead.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.forward;
            // Example: an exterior radius of 20 puts the spawn point 30 m from the centre, toward
            // the player.
            var place = village + outward * (radius + EdgeMargin);
            // Missing ground, or ground below water level plus 0.5 m, aborts the whole party.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(place, out var y) ||
                y < ZoneSystem.instance.m_waterLevel + 0.5f) return 0;
            place.y = y;
            // The int overload of Random.Range excludes its maximum, and the range starts at 1, so
            // the id is never 0 and always reads as grouped under GroupKey.
            var groupId = Random.Range(1, int.MaxValue);
            var n = AdventurerGroupRules.Size(Random.value);
            for (var i = 0; i < n; i++)
            {
                // Members stand on a 1.8 m circle around the spawn point, spaced 360/n degrees
                // apart. Each is placed 0.2 m above its own ground, or above the spawn point's
                // height if the lookup fails.
                var at = place + Quaternion.Euler(0f, i * 360f / n, 0f) * Vector3.forward * 1.8f;
                at.y = ZoneSystem.instance.GetGroundHeight(at, out var gy) ? gy + 0.2f : y + 0.2f;
                // TryFree may shift the position, and a member with no free space is skipped.
                if (!SpawnPlacement.TryFree(ref at)) continue;
                // Facing -outward turns each member toward the location.
                var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(-outward));
                var view = go.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                zdo.Set(GroupKey, groupId);
                Runtime.CompanionIdentity.SetRank(zdo, rank);
                // Explorador: o último membro, em cerca de um a cada três grupos.
                if (i == n - 1 && groupId % 3 == 0)
                    ExplorerEncounter.Assign(go);
                // O primeiro é o chefe do grupo.
                if (i == 0) zdo.Set(AdventurerMissionGroup.LeaderKey, true);
                // Anchor offsets form a 2.5 m ring around the location centre, separate from the
                // 1.8 m spawn circle at the edge. The same index i picks both slots.
                AdventurerGroupRules.Ring(i, n, out var ox, out var oz);
                // Cada membro ancora no seu lugar do círculo em volta do local.
                AdventurerMissionGroup.Anchor(zdo, village + new Vector3(ox, 0f, oz));
            }
            Debug.Log($"[MT.Companions] Party of {n} adventurers (rank {rank}) clears the village at {village:0}.");
            // Returns the rolled size n. Update ignores this result.
            return n;
        }

    }
}
