/*
 * Every twelve seconds on the server, tries to build a bandit lair in the cell under each player.
 * A cell is skipped when its global key is set or it is memoized as lair-free. Otherwise a seeded
 * hash decides whether it has a lair, its zones are searched for a flat site in an allowed biome,
 * camp or fort is chosen, and the layout is cleared for and instantiated. The global key then
 * stops the cell being built again.
 */
using PRIRONOR.Guild.World;
using PRIRONOR.Foundation.Public.World;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters
{
    /// <summary>Places bandit lairs in world cells near players, on the server.</summary>
    internal sealed class GuildLairCellSpawner : MonoBehaviour
    {
        /// <summary>
        /// Different salts give the lair test, the kind roll and the rotation (salt 24) separate
        /// hash values for the same cell.
        /// </summary>
        const int CellSalt = 21, KindSalt = 23;
        const int OneIn = 4;
        const float Activation = 160f, SeaClearance = 3f, MaxSlope = 1.6f, Probe = 9f;
        const float Spacing = 12f;
        static readonly WaitForSeconds Delay = new WaitForSeconds(12f);
        readonly List<Vector3> _peers = new List<Vector3>(16);
        /// <summary>
        /// Holds cells whose hash rules out a lair and is never cleared; cells where only the site
        /// search failed are not added, so they are retried on the next scan.
        /// </summary>
        readonly HashSet<long> _skip = new HashSet<long>();
        GuildCampCellSpawner _camp;
        Coroutine _scan;

        /// <summary>Starts the server scanner owned by the same root as Guild's camps.</summary>
        internal void Initialize(GuildCampCellSpawner camp)
        {
            _camp = camp;
            // Repeat calls update _camp but start no second loop.
            if (_scan == null) _scan = StartCoroutine(Loop());
        }

        /// <summary>
        /// Clearing _scan lets a later Initialize start the loop again.
        /// </summary>
        private void OnDisable()
        { if (_scan != null) StopCoroutine(_scan); _scan = null; }

        private IEnumerator Loop()
        { while (true) { Scan(); yield return Delay; } }

        /// <summary>
        /// World id 0, cell 0,0 and camp cells never get a lair; otherwise the salted hash must be
        /// divisible by four.
        /// </summary>
        internal static bool HasLair(long world, int cx, int cz)
            => !(world == 0 || (cx == 0 && cz == 0)) && !GuildCampCellRules.HasCamp(world, cx, cz)
                && GuildCampCellRules.Hash(world, cx, cz, CellSalt) % OneIn == 0;

        internal static GuildLairKind KindOf(long world, int cx, int cz, Heightmap.Biome biome)
        {
            if (biome == Heightmap.Biome.Meadows) return GuildLairKind.Camp;
            // A hash ending in 512 gives roll .512: a Fort in Mistlands (below .7), a Camp in the
            // other biomes (not below .45); Meadows is always Camp.
            double roll = GuildCampCellRules.Hash(world, cx, cz, KindSalt) % 1000 / 1000d;
            bool misty = biome == Heightmap.Biome.Mistlands;
            return roll < (misty ? .7 : .45) ? GuildLairKind.Fort : GuildLairKind.Camp;
        }

        /// <summary>Global key marking a cell whose lair has been placed.</summary>
        private static string Key(int cx, int cz) => "mt_bandidos_c_" + cx + "_" + cz;

        private void Scan()
        {
            ZNet net = ZNet.instance; ZoneSystem zones = ZoneSystem.instance; ZNetScene scene = ZNetScene.instance;
            WorldGenerator world = WorldGenerator.instance;
            if (_camp == null || net == null || !net.IsServer() || zones == null || scene == null || world == null)
                return;
            _peers.Clear();
            if (Player.m_localPlayer != null) _peers.Add(Player.m_localPlayer.transform.position);
            List<ZNetPeer> peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null) _peers.Add(peers[i].m_refPos);
            long id = net.GetWorldUID();
            for (int p = 0; p < _peers.Count; p++) TryBuild(id, _peers[p], zones, scene, world);
        }

        private void TryBuild(long id, Vector3 peer, ZoneSystem zones, ZNetScene scene, WorldGenerator world)
        {
            int cx = GuildCampCellRules.Cell(GuildCampCellRules.Zone(peer.x));
            int cz = GuildCampCellRules.Cell(GuildCampCellRules.Zone(peer.z));
            long cell = GuildCampCellRules.CellId(cx, cz);
            if (_skip.Contains(cell) || zones.GetGlobalKey(Key(cx, cz))) return;
            if (!HasLair(id, cx, cz)) { _skip.Add(cell); return; }
            if (!FindSite(id, cx, cz, peer, world, out Vector3 site, out Heightmap.Biome biome)) return;
            GuildLairKind kind = KindOf(id, cx, cz, biome);
            _camp.ClearNaturalVegetation(site, scene);
            // The same world and cell always give the same yaw.
            Quaternion rot = Quaternion.Euler(0, GuildCampCellRules.Hash(id, cx, cz, 24) % 360, 0);
            List<GuildLairPiece> pieces = GuildLairCustomLayout.Layout(kind);
            site.y = GuildCampCellSpawner.GroundHeight(site, world);
            for (int i = 0; i < pieces.Count; i++)
            {
                GameObject prefab = scene.GetPrefab(pieces[i].Prefab);
                if (prefab == null) continue;
                Vector3 pos = site + rot * new Vector3(pieces[i].X, 0, pieces[i].Z);
                // Each piece takes the ground height at its own position plus its Y offset, so
                // pieces follow the terrain instead of the site's height.
                pos.y = GuildCampCellSpawner.GroundHeight(pos, world) + pieces[i].Y;
                GameObject instance = Object.Instantiate(prefab, pos,
                    rot * new Quaternion(pieces[i].Rx, pieces[i].Ry, pieces[i].Rz, pieces[i].Rw));
                instance.transform.localScale = new Vector3(pieces[i].Sx, pieces[i].Sy, pieces[i].Sz);
                // The scale is also written to the object's network data; objects without a
                // ZNetView or ZDO keep only the local scale.
                instance.GetComponent<ZNetView>()?.GetZDO()?.Set("scale", instance.transform.localScale);
            }
            // The cell is marked even if some prefabs were missing, so it is not retried.
            zones.SetGlobalKey(Key(cx, cz));
            Debug.Log("[PRIRONOR.Guild] Bandit lair (" + kind + ") placed in generated cell " + cx + "," + cz + ".");
        }

        /// <summary>Finds a level, buildable spot in a zone of the cell within reach of the peer.</summary>
        private bool FindSite(long id, int cx, int cz, Vector3 peer, WorldGenerator world, out Vector3 site, out Heightmap.Biome biome)
        {
            for (int i = 0; i < 64; i++)
            {
                // Index i+7 is tried before i; the search stops at the first index where both
                // fail, after at most 64 steps.
                if (!GuildCampCellRules.TryGetZone(id, cx, cz, i + 7, out int zx, out int zz)
                    && !GuildCampCellRules.TryGetZone(id, cx, cz, i, out zx, out zz)) break;
                Vector3 zone = new Vector3(zx * 64f, 0, zz * 64f);
                if (Vector2.Distance(new Vector2(peer.x, peer.z), new Vector2(zone.x, zone.z)) > Activation) continue;
                // Candidates form a 3x3 grid 12 units apart around the zone point; the first that
                // passes Valid and the camp's readiness check wins.
                for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
                {
                    Vector3 candidate = new Vector3(zone.x + dx * Spacing, 0, zone.z + dz * Spacing);
                    if (Valid(candidate, world, out float height, out biome) && _camp.IsSiteReady(candidate))
                    { site = new Vector3(candidate.x, height, candidate.z); return true; }
                }
            }
            site = Vector3.zero; biome = Heightmap.Biome.None;
            return false;
        }

        private static bool Valid(Vector3 c, WorldGenerator world, out float height, out Heightmap.Biome biome)
        {
            height = world.GetHeight(c.x, c.z);
            biome = world.GetBiome(new Vector3(c.x, height, c.z));
            if (biome != Heightmap.Biome.Meadows && biome != Heightmap.Biome.BlackForest && biome != Heightmap.Biome.Plains && biome != Heightmap.Biome.Mistlands)
                return false;
            c.y = height;
            // The site must also lie in the median biome area, at least 3 units above water and
            // outside no-build locations.
            if (world.GetBiomeArea(c) != Heightmap.BiomeArea.Median || height < ZoneSystem.instance.m_waterLevel + SeaClearance || Location.IsInsideNoBuildLocation(c))
                return false;
            float min = height, max = height;
            // Samples the candidate and eight points 9 units out, diagonals included; heights from
            // 30.0 to 31.4 pass, 30.0 to 32.0 fail.
            for (int x = -1; x <= 1; x++) for (int z = -1; z <= 1; z++)
            { float h = world.GetHeight(c.x + x * Probe, c.z + z * Probe); if (h < min) min = h; if (h > max) max = h; }
            return max - min <= MaxSlope;
        }
    }
}
