/*
 * Server-side loop that builds villages near players. Every ten seconds it collects the local
 * player's position and each peer's reference position and maps each one to a cell. For a cell
 * that VillageCellRules selects and that is not yet marked, it looks for a site whose surrounding
 * zones are generated, loaded and free of built objects. It first tries to queue an author
 * blueprint through VillageCustomPlacement; if none starts, it levels the ground and spawns its
 * own layout, houses and stake wall. Either way it sets the cell key and a site key and clears
 * nearby trees and rocks. _nearbyZdos is scratch space shared by the site and vegetation queries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    internal sealed class VillageCellSpawner : MonoBehaviour
    {
        /// <summary>
        /// A single wait object reused by every iteration of the loop.
        /// </summary>
        private static readonly WaitForSeconds ScanDelay = new WaitForSeconds(10f);
        /// <summary>
        /// Search areas passed to FindSectorObjects around the site's zone: the wider one for the
        /// clearance check, the narrower one for clearing vegetation.
        /// </summary>
        private static readonly SimulationDistance NeighbourZones = new SimulationDistance(2, 0, true);
        private static readonly SimulationDistance VegetationZones = new SimulationDistance(1, 0, true);
        /// <summary>
        /// Reflection accessor for ZoneSystem's private set of generated zones, read in
        /// IsSiteReady.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
        private const float ScanIntervalSeconds = 10f;
        private const float PlayerActivationRange = 160f;
        private const float PieceClearance = 54f;
        private const float VegetationClearRadius = 32f;

        private ManualLogSource _logger;
        private readonly List<ZDO> _nearbyZdos = new List<ZDO>(1024);
        private readonly List<Vector3> _peerPositions = new List<Vector3>(16);
        /// <summary>
        /// Cells whose hash gives no village, cached so later scans skip them before any other
        /// work.
        /// </summary>
        private readonly HashSet<long> _unavailableCells = new HashSet<long>();
        /// <summary>
        /// One resolved prefab per layout slot, filled by ResolvePiecePrefabs; null slots hold
        /// optional pieces and are skipped when spawning.
        /// </summary>
        private readonly GameObject[] _piecePrefabs = new GameObject[VillageLayoutRules.Count];
        private Coroutine _scan;

        internal void Initialize(ManualLogSource logger)
        {
            _logger = logger;
            // The null check prevents a second coroutine when Initialize is called from both
            // RegisterPrefabs and OnEnable.
            if (_scan == null) _scan = StartCoroutine(ScanLoop());
        }

        /// <summary>
        /// Clearing the handle lets a later Initialize start a fresh loop.
        /// </summary>
        private void OnDisable()
        {
            if (_scan == null) return;
            StopCoroutine(_scan);
            _scan = null;
        }

        private System.Collections.IEnumerator ScanLoop()
        {
            while (true)
            {
                // Scans once immediately, then every ten seconds.
                ScanNearbyCells();
                yield return ScanDelay;
            }
        }

        private void ScanNearbyCells()
        {
            var zNet = ZNet.instance;
            var zones = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            var world = WorldGenerator.instance;
            // Only the server builds villages, and every game singleton must exist; otherwise this
            // round does nothing.
            if (zNet == null || !zNet.IsServer() || zones == null
                || scene == null || world == null)
                return;

            _peerPositions.Clear();
            var local = Player.m_localPlayer;
            // The local player's position is included when one exists, alongside each peer's
            // reference position.
            if (local != null) _peerPositions.Add(local.transform.position);
            var peers = zNet.GetPeers();
            for (var i = 0; i < peers.Count; i++)
            {
                if (peers[i] != null) _peerPositions.Add(peers[i].m_refPos);
            }
            var worldId = zNet.GetWorldUID();
            for (var i = 0; i < _peerPositions.Count; i++)
                TryBuildCell(worldId, _peerPositions[i], zones, scene, world);
            // Runs every scan, even when nothing was built, so hearths that load later still get a
            // site key.
            RecordLoadedVillages(zones);
        }

        private static void RecordLoadedVillages(ZoneSystem zones)
        {
            for (var i = 0; i < VillageHearth.Loaded.Count; i++)
            {
                var hearth = VillageHearth.Loaded[i];
                if (hearth == null) continue;
                var position = hearth.transform.position;
                // Hearths within 60 units of an existing site key are skipped, so a village whose
                // site key was set at build time is not recorded twice.
                if (HasSiteKeyNear(zones, position, 60f)) continue;
                zones.SetGlobalKey(VillageCellRules.SiteKey(position.x, position.z));
            }
        }

        private static bool HasSiteKeyNear(ZoneSystem zones, Vector3 position, float radius)
        {
            var keys = zones.GetGlobalKeys();
            for (var i = 0; i < keys.Count; i++)
            {
                if (!VillageCellRules.TryParseSiteKey(keys[i], out float x, out float z)) continue;
                if ((x - position.x) * (x - position.x)
                    + (z - position.z) * (z - position.z) <= radius * radius)
                    return true;
            }
            return false;
        }

        private void TryBuildCell(long worldId, Vector3 peerPosition,
                                  ZoneSystem zones, ZNetScene scene,
                                  WorldGenerator world)
        {
            // Example: a peer at x = 1000 is in zone floor(1032 / 64) = 16 and cell floor(16 / 16)
            // = 1.
            var cellX = VillageCellRules.Cell(VillageCellRules.Zone(peerPosition.x));
            var cellZ = VillageCellRules.Cell(VillageCellRules.Zone(peerPosition.z));
            var id = VillageCellRules.CellId(cellX, cellZ);
            // The cheapest checks come first: cached no-village cells, then the cell's global key,
            // then the hash.
            if (_unavailableCells.Contains(id)) return;
            var key = VillageCellRules.GlobalKey(cellX, cellZ);
            // A set key means this cell was already built or queued, so it is not touched again.
            if (zones.GetGlobalKey(key)) return;
            if (!VillageCellRules.HasVillage(worldId, cellX, cellZ))
            {
                _unavailableCells.Add(id);
                return;
            }
            // If a required layout prefab is missing, or no site is found below, the cell stays
            // unmarked and is tried again on a later scan.
            if (!ResolvePiecePrefabs(scene)) return;
            if (!TryFindSite(worldId, cellX, cellZ, peerPosition, world, scene, out Vector3 site))
                return;

            var rotation = Quaternion.Euler(0f,
                VillageCellRules.Rotation(worldId, cellX, cellZ), 0f);
            // The callback returns false once this spawner is destroyed or disabled, the server
            // role is lost, or a different world is loaded; Foundation receives it as the plan's
            // CanContinue check.
            if (VillageCustomPlacement.TryQueue(site, rotation, worldId, cellX, cellZ,
                () => this != null && isActiveAndEnabled && ZNet.instance != null
                        && ZNet.instance.IsServer()
                        && ZNet.instance.GetWorldUID() == worldId,
                _logger))
            {
                // Keys are set as soon as the author plan is queued, so the cell is not retried
                // even if that construction later stops.
                zones.SetGlobalKey(key);
                zones.SetGlobalKey(VillageCellRules.SiteKey(site.x, site.z));
                ClearNaturalVegetation(site, scene);
                return;
            }

            // If the ground cannot be prepared, the cell stays unmarked and is tried again on a
            // later scan.
            if (!VillageHousePlacement.PrepareGround(site, rotation, world)) return;

            zones.SetGlobalKey(key);
            zones.SetGlobalKey(VillageCellRules.SiteKey(site.x, site.z));
            ClearNaturalVegetation(site, scene);
            for (var i = 0; i < VillageLayoutRules.Count; i++)
            {
                if (_piecePrefabs[i] == null) continue;
                // ResolvePiecePrefabs has already confirmed every slot index, so the result is not
                // checked here.
                VillageLayoutRules.TryGetPlacement(i, out VillagePiecePlacement placement);
                var position = site + rotation * new Vector3(placement.X, 0f, placement.Z);
                // Each piece is set on the terrain at its own position rather than at the site
                // height.
                position.y = GroundHeight(position, world);
                // A piece's yaw is its layout yaw combined with the village rotation.
                scene.SpawnObject(position, rotation * Quaternion.Euler(0f, placement.Yaw, 0f),
                                  _piecePrefabs[i]);
            }
            VillageHousePlacement.PlaceHouses(site, rotation, scene, world);
            PlaceWall(site, rotation, scene, world);
            _logger?.LogInfo($"Placed small village in generated cell {cellX},{cellZ}.");
        }

        private static void PlaceWall(Vector3 site, Quaternion rotation,
                                      ZNetScene scene, WorldGenerator world)
        {
            // Without the stake wall prefab, the village is placed with no wall.
            var prefab = scene.GetPrefab("stake_wall");
            if (prefab == null) return;
            for (var i = 0; i < VillageWallRules.Count; i++)
            {
                VillageWallRules.TryGet(i, out VillagePiecePlacement post);
                var position = site + rotation * new Vector3(post.X, 0f, post.Z);
                position.y = GroundHeight(position, world);
                scene.SpawnObject(position, rotation * Quaternion.Euler(0f, post.Yaw, 0f),
                                  prefab);
            }
        }

        private bool ResolvePiecePrefabs(ZNetScene scene)
        {
            for (var i = 0; i < VillageLayoutRules.Count; i++)
            {
                if (!VillageLayoutRules.TryGetPlacement(i,
                    out VillagePiecePlacement placement)) return false;
                var prefab = scene.GetPrefab(
                    VillageLayoutRules.PrefabFor(placement.Kind));
                // A missing optional prefab is stored as null; a missing required prefab aborts
                // the whole cell.
                if (prefab == null
                    && VillageLayoutRules.IsRequired(placement.Kind)) return false;
                _piecePrefabs[i] = prefab;
            }
            return true;
        }

        private bool TryFindSite(long worldId, int cellX, int cellZ,
                                 Vector3 peerPosition, WorldGenerator world,
                                 ZNetScene scene, out Vector3 site)
        {
            // The resolver's preferred site is accepted only if it lies within 160 units of this
            // peer, outside no-build locations, and is ready; otherwise the zone search runs.
            if (VillageSiteResolver.TryResolve(worldId, cellX, cellZ, world, out site))
            {
                var dx0 = peerPosition.x - site.x;
                var dz0 = peerPosition.z - site.z;
                if (dx0 * dx0 + dz0 * dz0 <= PlayerActivationRange * PlayerActivationRange
                    && !Location.IsInsideNoBuildLocation(site)
                    && IsSiteReady(site, scene)) return true;
            }

            // Zones are walked in the cell's seeded order, so a given world tests candidates in
            // the same sequence each time.
            for (var zone = 0; zone < VillageCellRules.ZoneCount; zone++)
            {
                if (!VillageCellRules.TryGetZone(worldId, cellX, cellZ, zone,
                    out int zoneX, out int zoneZ)) break;
                var center = new Vector3(zoneX * 64f, 0f,
                                         zoneZ * 64f);
                var dx = peerPosition.x - center.x;
                var dz = peerPosition.z - center.z;
                // 35344 is 188 squared, so zones whose centre lies more than 188 units from the
                // peer horizontally are skipped before any candidate is tested.
                if (dx * dx + dz * dz
                    > 35344f) continue;
                for (var candidate = 0; candidate < VillageSiteResolver.CandidateOffsets.Length;
                    candidate++)
                {
                    var offset = VillageSiteResolver.CandidateOffsets[candidate];
                    var candidatePosition = new Vector3(center.x + offset.x, 0f,
                                                        center.z + offset.y);
                    if (!VillageSiteResolver.IsValidSite(candidatePosition, world, out float height))
                        continue;
                    var candidateSite = new Vector3(candidatePosition.x, height,
                                                    candidatePosition.z);
                    var cx = peerPosition.x - candidateSite.x;
                    var cz = peerPosition.z - candidateSite.z;
                    // Each candidate must also lie within the 160-unit activation range of the
                    // peer.
                    if (cx * cx + cz * cz > PlayerActivationRange * PlayerActivationRange)
                        continue;
                    if (!IsSiteReady(candidateSite, scene)) continue;
                    site = candidateSite;
                    return true;
                }
            }

            // With no site found, the cell is left unmarked for a later scan.
            site = Vector3.zero;
            return false;
        }

        private bool IsSiteReady(Vector3 site, ZNetScene scene)
        {
            var zones = ZoneSystem.instance;
            var manager = ZDOMan.instance;
            if (zones == null || manager == null || scene == null) return false;
            var center = ZoneSystem.GetZone(site);
            // All nine zones around the site must be generated and loaded; otherwise the site is
            // not ready and the cell waits for a later scan.
            for (var dx = -1; dx <= 1; dx++)
                for (var dz = -1; dz <= 1; dz++)
                {
                    var zone = new Vector2s(center.x + dx, center.y + dz);
                    if (!GeneratedZones(zones).Contains(zone) || !zones.IsZoneLoaded(zone))
                        return false;
                }

            _nearbyZdos.Clear();
            manager.FindSectorObjects(center, NeighbourZones, _nearbyZdos,
                                      null);
            var radius = PieceClearance * PieceClearance;
            for (var i = 0; i < _nearbyZdos.Count; i++)
            {
                var zdo = _nearbyZdos[i];
                if (zdo == null || !zdo.IsValid()) continue;
                var delta = zdo.GetPosition() - site;
                if (delta.x * delta.x + delta.z * delta.z > radius) continue;
                // Any object within 54 units with a nonzero creator id blocks the site.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) return false;
                var prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab == null) continue;
                // Building pieces, objects with WearNTear, location proxies and dungeons inside
                // the clearance radius also block it.
                if (prefab.GetComponent<Piece>() != null
                    || prefab.GetComponent<WearNTear>() != null
                    || prefab.GetComponent<LocationProxy>() != null
                    || prefab.GetComponent<DungeonGenerator>() != null)
                    return false;
            }
            return true;
        }

        private void ClearNaturalVegetation(Vector3 site, ZNetScene scene)
        {
            var manager = ZDOMan.instance;
            if (manager == null || scene == null) return;
            _nearbyZdos.Clear();
            manager.FindSectorObjects(ZoneSystem.GetZone(site), VegetationZones,
                                      _nearbyZdos, null);
            var radius = VegetationClearRadius * VegetationClearRadius;
            for (var i = 0; i < _nearbyZdos.Count; i++)
            {
                var zdo = _nearbyZdos[i];
                // Objects with a nonzero creator id are left alone.
                if (zdo == null || !zdo.IsValid()
                    || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L) continue;
                var delta = zdo.GetPosition() - site;
                if (delta.x * delta.x + delta.z * delta.z > radius) continue;
                if (!IsNaturalObstacle(scene.GetPrefab(zdo.GetPrefab()))) continue;
                // An object that has an instance is destroyed through the scene; one without an
                // instance has its ZDO destroyed directly.
                var instance = scene.FindInstance(zdo.m_uid);
                if (instance != null) scene.Destroy(instance);
                else manager.DestroyZDO(zdo);
            }
        }

        private static bool IsNaturalObstacle(GameObject prefab)
        {
            // Pieces, characters, dropped items and containers are excluded first, even if they
            // also carry a Destructible component.
            if (prefab == null || prefab.GetComponent<Piece>() != null
                || prefab.GetComponent<Character>() != null
                || prefab.GetComponent<ItemDrop>() != null
                || prefab.GetComponent<Container>() != null) return false;
            var destructible = prefab.GetComponent<Destructible>();
            // Trees, logs, mineable rocks, and any destructible not typed as a character count as
            // natural obstacles.
            return prefab.GetComponent<TreeBase>() != null
                || prefab.GetComponent<TreeLog>() != null
                || prefab.GetComponent<MineRock>() != null
                || prefab.GetComponent<MineRock5>() != null
                || (destructible != null
                    && destructible.m_destructibleType != DestructibleType.Character);
        }

        private static float GroundHeight(Vector3 position, WorldGenerator world)
        {
            var zones = ZoneSystem.instance;
            // Uses ZoneSystem's ground height when it can supply one, falling back to the world
            // generator's terrain height.
            if (zones != null
                && zones.GetGroundHeight(position, out float height))
                return height;
            return world.GetHeight(position.x, position.z);
        }
    }
}
