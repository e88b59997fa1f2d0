/*
 * Runs on the server as a Unity component. Every ten seconds it maps the host player's position
 * and each peer's reference position to a camp cell. It builds that cell's guild camp once a
 * suitable site within 160 m is ready. A cell is settled by a cached rejection, by a world global
 * key marking it built, or by a seeded HasCamp test. Site search walks the cell's zone rings,
 * tries a 3×3 candidate grid per zone, and filters by heightmap, biome, slope, loaded zones and
 * nearby structures. Building clears vegetation, levels footprint groups, settles terrain, spawns
 * pieces and then sets the key; a failed step leaves the key unset, so the next scan retries.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    /// <summary>
    /// Holds reusable scratch buffers, so its methods are not reentrant: IsSiteReady and
    /// ClearNaturalVegetation both clear and refill the same ZDO list.
    /// </summary>
    internal sealed class GuildCampCellSpawner : MonoBehaviour
    {
        /// <summary>
        /// Pause between scans; the first scan runs as soon as the coroutine starts.
        /// </summary>
        private const float ScanIntervalSeconds = 10f;
        /// <summary>
        /// Maximum flat distance between a player and a chosen site; the first check in TryFindSite
        /// uses the same value as a literal 160.
        /// </summary>
        private const float PlayerActivationRange = 160f;
        /// <summary>
        /// A site's generated height must sit at least this far above the ZoneSystem water level.
        /// </summary>
        private const float SeaClearance = 3f;
        /// <summary>
        /// Largest allowed spread between the highest and lowest of the nine heights sampled in
        /// IsValidSite.
        /// </summary>
        private const float MaxSlope = 1.4f;
        /// <summary>
        /// Distance of the eight slope probes from a candidate, on the axes and on the diagonals.
        /// </summary>
        private const float SlopeProbe = 10f;
        /// <summary>
        /// Step of the 3×3 candidate grid around a zone's position; the farthest candidate lies
        /// about 17 m (12·√2) from it.
        /// </summary>
        private const float CandidateSpacing = 12f;
        /// <summary>
        /// Radius in which any player-created object or structure prefab blocks a site.
        /// </summary>
        private const float StructureClearance = 52f;
        /// <summary>
        /// Radius of vegetation removal; when camp bounds are used, an object must also fall inside
        /// them.
        /// </summary>
        private const float VegetationClearRadius = 19f;
        /// <summary>
        /// Created once and yielded on every iteration, so the loop allocates no new wait object.
        /// </summary>
        private static readonly WaitForSeconds ScanDelay = new WaitForSeconds(ScanIntervalSeconds);

        /// <summary>
        /// Tried in this order, so the zone's own position wins when valid, then the axis
        /// neighbours, then the diagonals.
        /// </summary>
        private static readonly Vector2[] CandidateOffsets = new[]
        {
            Vector2.zero,
            new Vector2(CandidateSpacing, 0f), new Vector2(-CandidateSpacing, 0f),
            new Vector2(0f, CandidateSpacing), new Vector2(0f, -CandidateSpacing),
            new Vector2(CandidateSpacing, CandidateSpacing), new Vector2(-CandidateSpacing, CandidateSpacing),
            new Vector2(CandidateSpacing, -CandidateSpacing), new Vector2(-CandidateSpacing, -CandidateSpacing)
        };
        private static readonly Vector2[] SlopeOffsets = new[]
        {
            new Vector2(SlopeProbe, 0f), new Vector2(-SlopeProbe, 0f), new Vector2(0f, SlopeProbe),
            new Vector2(0f, -SlopeProbe), new Vector2(SlopeProbe, SlopeProbe), new Vector2(-SlopeProbe, SlopeProbe),
            new Vector2(SlopeProbe, -SlopeProbe), new Vector2(-SlopeProbe, -SlopeProbe)
        };
        /// <summary>
        /// Search extents for FindSectorObjects: IsSiteReady uses this one and vegetation clearing
        /// the next; they differ only in the first argument.
        /// </summary>
        private static readonly SimulationDistance NeighbourZones = new SimulationDistance(2, 0, true);
        private static readonly SimulationDistance VegetationZones = new SimulationDistance(1, 0, true);
        /// <summary>
        /// Reflection accessor for ZoneSystem's private set of generated zones; IsSiteReady reads
        /// it so a site is accepted only on zones that have been generated.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");
        /// <summary>
        /// Filled by FindSectorObjects; IsSiteReady and ClearNaturalVegetation each clear it before
        /// use, so neither can run while the other is iterating it.
        /// </summary>
        private readonly List<ZDO> _nearbyZdos = new List<ZDO>(1024);
        private readonly List<Vector3> _peerPositions = new List<Vector3>(16);
        /// <summary>
        /// Cells whose seeded HasCamp check failed, cached for this component's lifetime; cells
        /// that can host a camp are never added.
        /// </summary>
        private readonly HashSet<long> _unavailableCells = new HashSet<long>();
        /// <summary>
        /// Indexed like GuildCampLayoutRules and refilled by ResolvePiecePrefabs on every build
        /// attempt, with null for a missing optional piece.
        /// </summary>
        private readonly GameObject[] _piecePrefabs = new GameObject[GuildCampLayoutRules.Count];
        /// <summary>
        /// Per-piece floor heights for the build in progress; NaN marks a piece that needs no
        /// footprint or has no prefab.
        /// </summary>
        private readonly float[] _pieceFloors = new float[GuildCampLayoutRules.Count];
        /// <summary>
        /// Ground heights sampled for one footprint and handed to GuildCampPlacementRules.TryFloor.
        /// </summary>
        private readonly float[] _footprintSamples = new float[GuildCampPlacementRules.SampleCount];
        private ManualLogSource _logger;
        private Coroutine _scan;

        /// <summary>
        /// Starts the scan only when none is running, so calling it again while one runs just
        /// replaces the logger.
        /// </summary>
        internal void Initialize(ManualLogSource logger)
        {
            _logger = logger;
            if (_scan == null)
            {
                _scan = StartCoroutine(ScanLoop());
            }
        }

        /// <summary>
        /// Clearing the handle lets a later Initialize call start a fresh loop; nothing else here
        /// restarts it.
        /// </summary>
        private void OnDisable()
        {
            if (_scan == null)
            {
                return;
            }

            StopCoroutine(_scan);
            _scan = null;
        }

        /// <summary>
        /// Loops until OnDisable stops it; each scan runs synchronously, so one scan's work happens
        /// within one frame.
        /// </summary>
        private IEnumerator ScanLoop()
        {
            while (true)
            {
                ScanNearbyCells();
                yield return ScanDelay;
            }
        }

        /// <summary>
        /// Only the server builds camps; clients, or a world whose singletons are not yet up,
        /// return without scanning.
        /// </summary>
        private void ScanNearbyCells()
        {
            var zNet = ZNet.instance;
            var zones = ZoneSystem.instance;
            var scene = ZNetScene.instance;
            var world = WorldGenerator.instance;
            if (zNet == null || !zNet.IsServer() || zones == null || scene == null || world == null)
            {
                return;
            }

            // Rebuilt on every scan. If two positions share a cell, the second attempt stops at
            // the global key once the first has built the camp.
            _peerPositions.Clear();
            var local = Player.m_localPlayer;
            if (local != null)
            {
                _peerPositions.Add(local.transform.position);
            }

            var peers = zNet.GetPeers();
            for (var i = 0; i < peers.Count; i++)
            {
                var peer = peers[i];
                if (peer != null)
                {
                    _peerPositions.Add(peer.m_refPos);
                }
            }

            // The world UID is the seed passed to HasCamp, to the zone ring lookup and to the camp
            // yaw.
            var worldId = zNet.GetWorldUID();
            for (var i = 0; i < _peerPositions.Count; i++)
            {
                TryBuildCell(worldId, _peerPositions[i], zones, scene, world);
            }
        }

        /// <summary>
        /// Checks run cheapest first. Only the HasCamp rejection is cached; every later early
        /// return leaves the cell open for the next scan.
        /// </summary>
        private void TryBuildCell(
            long worldId,
            Vector3 peerPosition,
            ZoneSystem zones,
            ZNetScene scene,
            WorldGenerator world)
        {
            // The position is reduced to a zone index and then to a cell index, separately for
            // each axis.
            var cellX = GuildCampCellRules.Cell(GuildCampCellRules.Zone(peerPosition.x));
            var cellZ = GuildCampCellRules.Cell(GuildCampCellRules.Zone(peerPosition.z));
            var cellId = GuildCampCellRules.CellId(cellX, cellZ);
            if (_unavailableCells.Contains(cellId))
            {
                return;
            }

            var globalKey = GuildCampCellRules.GlobalKey(cellX, cellZ);
            // A set key means this cell's camp has already been spawned.
            if (zones.GetGlobalKey(globalKey))
            {
                return;
            }

            if (!GuildCampCellRules.HasCamp(worldId, cellX, cellZ))
            {
                _unavailableCells.Add(cellId);
                return;
            }

            // Prefabs are resolved on each attempt; a missing required prefab stops every cell
            // until it can be found.
            if (!ResolvePiecePrefabs(scene))
            {
                return;
            }

            if (!TryFindSite(worldId, cellX, cellZ, peerPosition, world, out var site))
            {
                return;
            }

            // The site height so far comes from the generator heightmap; GroundHeight prefers the
            // zone system's ground height where one is available.
            site.y = GroundHeight(site, world);

            // One yaw per camp, applied to the site and every piece alike.
            var rotation = Quaternion.Euler(0f, GuildCampCellRules.Rotation(worldId, cellX, cellZ), 0f);
            // Clearing runs before the footprint checks, so vegetation inside the camp bounds is
            // removed even if a later step rejects the cell.
            ClearNaturalVegetation(site, rotation, scene);

            for (var i = 0; i < GuildCampLayoutRules.Count; i++)
            {
                // The result is not checked here because ResolvePiecePrefabs returned true only
                // after every index succeeded.
                GuildCampLayoutRules.TryGetPlacement(i, out var placement);
                _pieceFloors[i] = float.NaN;
                if (!GuildCampPlacementRules.NeedsFootprint(placement.Kind)
                    || _piecePrefabs[i] == null)
                {
                    continue;
                }

                // One footprint without an acceptable floor abandons the whole camp for this scan.
                if (!TryFootprintFloor(site, rotation, placement, world, out var floor))
                {
                    return;
                }

                _pieceFloors[i] = floor;
            }

            // The pieces of one footprint group settle at the group's mean floor;
            // a spread of more than 1.5 m between them rejects the cell.
            for (var group = 0; group < GuildCampLayoutRules.Count; group++)
            {
                // Only the piece whose group id equals its own index leads a group, so each group
                // is levelled once.
                if (GuildCampPlacementRules.FootprintGroup(group) != group)
                {
                    continue;
                }

                var settled = 0f;
                var floorMin = float.MaxValue;
                var floorMax = float.MinValue;
                var members = 0;
                for (var i = 0; i < GuildCampLayoutRules.Count; i++)
                {
                    if (GuildCampPlacementRules.FootprintGroup(i) != group
                        || float.IsNaN(_pieceFloors[i]))
                    {
                        continue;
                    }

                    settled += _pieceFloors[i];
                    members++;
                    if (_pieceFloors[i] < floorMin)
                    {
                        floorMin = _pieceFloors[i];
                    }

                    if (_pieceFloors[i] > floorMax)
                    {
                        floorMax = _pieceFloors[i];
                    }
                }

                // A group whose members all lack a footprint floor has nothing to level.
                if (members == 0)
                {
                    continue;
                }

                // Example: floors 10.2, 10.8 and 11.0 span 0.8, so all three become their mean,
                // 10.67; floors 10.0 and 11.6 span 1.6 and reject the cell.
                if (floorMax - floorMin > 1.5f)
                {
                    return;
                }

                for (var i = 0; i < GuildCampLayoutRules.Count; i++)
                {
                    if (GuildCampPlacementRules.FootprintGroup(i) == group
                        && !float.IsNaN(_pieceFloors[i]))
                    {
                        _pieceFloors[i] = settled / members;
                    }
                }
            }

            for (var i = 0; i < GuildCampLayoutRules.Count; i++)
            {
                if (float.IsNaN(_pieceFloors[i]))
                {
                    continue;
                }

                GuildCampLayoutRules.TryGetPlacement(i, out var placement);
                var seat = site + rotation * new Vector3(placement.X, 0f, placement.Z);
                seat.y = _pieceFloors[i];
                // Settles terrain at each footprint piece's levelled floor over its footprint
                // radius. The first failure stops the build, and this code does not undo seats
                // already settled.
                if (!PRIRONOR.Foundation.Public.World.TerrainSettle.TrySettle(
                        seat,
                        GuildCampPlacementRules.FootprintRadius(placement.Kind),
                        false,
                        4f))
                {
                    return;
                }
            }

            for (var i = 0; i < GuildCampLayoutRules.Count; i++)
            {
                GuildCampLayoutRules.TryGetPlacement(i, out var placement);
                // Placements marked as the removed north fence are not spawned, though they may
                // still have been part of footprint levelling.
                if (GuildCampExpansion.IsRemovedNorthFence(placement))
                {
                    continue;
                }

                var position = site + rotation * new Vector3(placement.X, 0f, placement.Z);
                // A piece without a footprint floor stands on the ground height at its own
                // position.
                position.y = float.IsNaN(_pieceFloors[i])
                    ? GroundHeight(position, world)
                    : _pieceFloors[i];
                // The camp yaw is applied first, then the piece's own yaw within the camp's frame.
                var pieceRotation = rotation * Quaternion.Euler(0f, placement.Yaw, 0f);
                // A null prefab here is an optional piece that could not be found.
                if (_piecePrefabs[i] != null)
                {
                    scene.SpawnObject(position, pieceRotation, _piecePrefabs[i]);
                }
            }

            // Set last, so the cell counts as done only once every piece has spawned; later scans
            // stop at the key check, and GuildCampDirectory reports this site as exact.
            zones.SetGlobalKey(globalKey);
            _logger?.LogInfo($"Placed Guild camp perimeter in generated cell {cellX},{cellZ}.");
        }

        /// <summary>
        /// Samples the ground under one piece and lets TryFloor choose a floor height; a false
        /// result rejects the piece.
        /// </summary>
        private bool TryFootprintFloor(
            Vector3 site,
            Quaternion rotation,
            GuildCampPiecePlacement placement,
            WorldGenerator world,
            out float floor)
        {
            var half = GuildCampPlacementRules.FootprintRadius(placement.Kind);
            var pieceRot = rotation * Quaternion.Euler(0f, placement.Yaw, 0f);
            var seat = site + rotation * new Vector3(placement.X, 0f, placement.Z);
            var offsets = GuildCampPlacementRules.SampleOffsets;
            for (var i = 0; i < GuildCampPlacementRules.SampleCount; i++)
            {
                // SampleOffsets holds x,z pairs scaled by the footprint radius and turned by the
                // piece rotation; for example, pair (1, −1) with radius 2 gives local offset (2,
                // 0, −2) before rotation.
                var sample = seat
                    + pieceRot * new Vector3(offsets[2 * i] * half, 0f, offsets[2 * i + 1] * half);
                _footprintSamples[i] = GroundHeight(sample, world);
            }

            return GuildCampPlacementRules.TryFloor(
                _footprintSamples,
                GuildCampPlacementRules.SampleCount,
                out floor);
        }

        /// <summary>
        /// Returns false if any layout index has no placement or a required prefab is missing; an
        /// optional piece stores null instead.
        /// </summary>
        private bool ResolvePiecePrefabs(ZNetScene scene)
        {
            for (var i = 0; i < GuildCampLayoutRules.Count; i++)
            {
                if (!GuildCampLayoutRules.TryGetPlacement(i, out var placement))
                {
                    return false;
                }

                var prefabName = GuildCampLocationRegistrar.PrefabFor(placement.Kind);
                var prefab = scene.GetPrefab(prefabName);
                if (prefab == null && !GuildCampLocationRegistrar.IsOptional(placement.Kind))
                {
                    return false;
                }

                _piecePrefabs[i] = prefab;
            }

            return true;
        }

        /// <summary>
        /// Returns the first candidate passing IsValidSite, walking the cell's zone rings outward
        /// and each zone's grid in order. It makes none of IsSiteReady's loaded-zone or
        /// nearby-object checks, so it can plan cells no one has visited. It is static so
        /// GuildCampDirectory can predict sites.
        /// </summary>
        internal static bool TryGetPlannedSite(
            long worldId,
            int cellX,
            int cellZ,
            WorldGenerator world,
            out Vector3 site)
        {
            // IsValidSite reads the water level from ZoneSystem, so the zone system must exist.
            if (world == null || ZoneSystem.instance == null)
            {
                site = Vector3.zero;
                return false;
            }

            for (var ring = 0; ; ring++)
            {
                if (!GuildCampCellRules.TryGetZone(
                        worldId,
                        cellX,
                        cellZ,
                        ring,
                        out var zoneX,
                        out var zoneZ))
                {
                    // The ring loop ends only when TryGetZone reports no further ring.
                    break;
                }

                // Zone indices times 64 give the zone's world position, which is the centre of the
                // candidate grid.
                var zonePos = new Vector3(
                    zoneX * 64f,
                    0f,
                    zoneZ * 64f);

                for (var i = 0; i < CandidateOffsets.Length; i++)
                {
                    var offset = CandidateOffsets[i];
                    var candidate = new Vector3(zonePos.x + offset.x, 0f, zonePos.z + offset.y);
                    if (IsValidSite(candidate, world, out var height))
                    {
                        site = new Vector3(candidate.x, height, candidate.z);
                        return true;
                    }
                }
            }

            site = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Prefers the planned site, so a built camp lands where GuildCampDirectory predicted. If
        /// that site is out of range or not ready, it searches every ring for any valid, ready
        /// candidate within range of the player.
        /// </summary>
        private bool TryFindSite(
            long worldId,
            int cellX,
            int cellZ,
            Vector3 peerPosition,
            WorldGenerator world,
            out Vector3 site)
        {
            if (TryGetPlannedSite(worldId, cellX, cellZ, world, out site)
                && Vector2.Distance(new Vector2(peerPosition.x, peerPosition.z), new Vector2(site.x, site.z)) <= 160f
                && IsSiteReady(site))
            {
                return true;
            }

            for (var ring = 0; ; ring++)
            {
                if (!GuildCampCellRules.TryGetZone(
                        worldId,
                        cellX,
                        cellZ,
                        ring,
                        out var zoneX,
                        out var zoneZ))
                {
                    break;
                }

                var zonePos = new Vector3(
                    zoneX * 64f,
                    0f,
                    zoneZ * 64f);
                // Zones more than 160 + 2·12 = 184 m away are skipped; the 24 m margin exceeds the
                // grid's ~17 m reach, so no in-range candidate is missed.
                if (Vector2.Distance(
                        new Vector2(peerPosition.x, peerPosition.z),
                        new Vector2(zonePos.x, zonePos.z)) > PlayerActivationRange + 2f * CandidateSpacing)
                {
                    continue;
                }

                for (var i = 0; i < CandidateOffsets.Length; i++)
                {
                    var offset = CandidateOffsets[i];
                    var candidate = new Vector3(zonePos.x + offset.x, 0f, zonePos.z + offset.y);
                    if (!IsValidSite(candidate, world, out var height))
                    {
                        continue;
                    }

                    var resolved = new Vector3(candidate.x, height, candidate.z);
                    // Each candidate must still lie within 160 m itself and pass IsSiteReady.
                    if (Vector2.Distance(
                            new Vector2(peerPosition.x, peerPosition.z),
                            new Vector2(resolved.x, resolved.z)) > PlayerActivationRange
                        || !IsSiteReady(resolved))
                    {
                        continue;
                    }

                    site = resolved;
                    return true;
                }
            }

            site = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Rejects a candidate with no biome or ocean biome, outside the median biome area, less
        /// than 3 m above sea level, inside a no-build location, or on ground that is too steep.
        /// </summary>
        private static bool IsValidSite(Vector3 candidate, WorldGenerator world, out float height)
        {
            height = world.GetHeight(candidate.x, candidate.z);
            var biome = world.GetBiome(new Vector3(candidate.x, height, candidate.z));
            if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean)
            {
                return false;
            }

            // The candidate is a copy of the argument, so setting y only affects the checks below.
            candidate.y = height;
            if (world.GetBiomeArea(candidate) != Heightmap.BiomeArea.Median)
            {
                return false;
            }

            if (height < ZoneSystem.instance.m_waterLevel + SeaClearance)
            {
                return false;
            }

            if (Location.IsInsideNoBuildLocation(candidate))
            {
                return false;
            }

            // Example: a centre at 30.0 with probes between 29.5 and 30.8 spans 1.3, within the
            // 1.4 limit; a single probe at 31.5 would fail.
            var minHeight = height;
            var maxHeight = height;
            for (var i = 0; i < SlopeOffsets.Length; i++)
            {
                var offset = SlopeOffsets[i];
                var sampleHeight = world.GetHeight(candidate.x + offset.x, candidate.z + offset.y);
                if (sampleHeight < minHeight)
                {
                    minHeight = sampleHeight;
                }

                if (sampleHeight > maxHeight)
                {
                    maxHeight = sampleHeight;
                }
            }

            return maxHeight - minHeight <= MaxSlope;
        }

        /// <summary>
        /// Requires the site's zone and all eight neighbours to be generated and loaded. It then
        /// rejects the site if any valid object within 52 m flat distance is player-created or a
        /// structure prefab. It returns false when a required singleton is missing.
        /// </summary>
        internal bool IsSiteReady(Vector3 site)
        {
            var zones = ZoneSystem.instance;
            var zdos = ZDOMan.instance;
            var scene = ZNetScene.instance;
            if (zones == null || zdos == null || scene == null)
            {
                return false;
            }

            if (Location.IsInsideNoBuildLocation(site))
            {
                return false;
            }

            var center = ZoneSystem.GetZone(site);
            for (var dx = -1; dx <= 1; dx++)
            {
                for (var dz = -1; dz <= 1; dz++)
                {
                    var zone = new Vector2s(center.x + dx, center.y + dz);
                    if (!GeneratedZones(zones).Contains(zone) || !zones.IsZoneLoaded(zone))
                    {
                        return false;
                    }
                }
            }

            _nearbyZdos.Clear();
            zdos.FindSectorObjects(center, NeighbourZones, _nearbyZdos, null);
            var clearanceSq = StructureClearance * StructureClearance;
            for (var i = 0; i < _nearbyZdos.Count; i++)
            {
                var zdo = _nearbyZdos[i];
                if (zdo == null || !zdo.IsValid())
                {
                    continue;
                }

                var delta = zdo.GetPosition() - site;
                // Only horizontal distance counts; the height difference is ignored.
                if ((delta.x * delta.x) + (delta.z * delta.z) > clearanceSq)
                {
                    continue;
                }

                // A non-zero creator id marks an object built by a player.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    return false;
                }

                var prefab = scene.GetPrefab(zdo.GetPrefab());
                if (IsExistingStructurePrefab(prefab))
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool IsExistingStructurePrefab(GameObject prefab)
        {
            // An unknown prefab does not block the site.
            if (prefab == null)
            {
                return false;
            }

            return prefab.GetComponent<Piece>() != null
                || prefab.GetComponent<WearNTear>() != null
                || prefab.GetComponent<LocationProxy>() != null
                || prefab.GetComponent<DungeonGenerator>() != null;
        }

        /// <summary>
        /// Clears the full 19 m circle without regard to the camp's shape.
        /// </summary>
        internal void ClearNaturalVegetation(Vector3 site, ZNetScene scene)
        {
            ClearNaturalVegetation(site, Quaternion.identity, scene, false);
        }

        /// <summary>
        /// Used by TryBuildCell; this overload clears only objects inside the rotated camp bounds.
        /// </summary>
        internal void ClearNaturalVegetation(Vector3 site, Quaternion rotation, ZNetScene scene)
        {
            ClearNaturalVegetation(site, rotation, scene, true);
        }

        /// <summary>
        /// Removes natural obstacles near a site and skips player-created objects. A loaded object
        /// is destroyed through the scene; an unloaded one has its ZDO deleted.
        /// </summary>
        private void ClearNaturalVegetation(Vector3 site, Quaternion rotation, ZNetScene scene, bool useCampBounds)
        {
            var zones = ZoneSystem.instance;
            var zdos = ZDOMan.instance;
            if (zones == null || zdos == null || scene == null)
            {
                return;
            }

            _nearbyZdos.Clear();
            zdos.FindSectorObjects(ZoneSystem.GetZone(site), VegetationZones, _nearbyZdos, null);
            var radiusSq = VegetationClearRadius * VegetationClearRadius;
            var inverseRotation = Quaternion.Inverse(rotation);
            for (var i = 0; i < _nearbyZdos.Count; i++)
            {
                var zdo = _nearbyZdos[i];
                if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator, 0L) != 0L)
                {
                    continue;
                }

                var delta = zdo.GetPosition() - site;
                if (delta.x * delta.x + delta.z * delta.z > radiusSq)
                {
                    continue;
                }

                if (useCampBounds)
                {
                    // The inverse rotation takes the world offset into the camp's unrotated frame,
                    // which IsInsideCampBounds tests.
                    var local = inverseRotation * delta;
                    if (!GuildCampLayoutRules.IsInsideCampBounds(local.x, local.z, 0.5f))
                    {
                        continue;
                    }
                }

                var prefab = scene.GetPrefab(zdo.GetPrefab());
                if (!IsNaturalObstacle(prefab))
                {
                    continue;
                }

                var instance = scene.FindInstance(zdo.m_uid);
                if (instance != null)
                {
                    scene.Destroy(instance);
                }
                else
                {
                    zdos.DestroyZDO(zdo);
                }
            }
        }

        /// <summary>
        /// Exclusions are checked first, so a prefab carrying both Piece and TreeBase, for
        /// instance, is kept.
        /// </summary>
        private static bool IsNaturalObstacle(GameObject prefab)
        {
            if (prefab == null
                || prefab.GetComponent<Piece>() != null
                || prefab.GetComponent<Character>() != null
                || prefab.GetComponent<ItemDrop>() != null
                || prefab.GetComponent<Container>() != null)
            {
                return false;
            }

            return prefab.GetComponent<TreeBase>() != null
                || prefab.GetComponent<TreeLog>() != null
                || prefab.GetComponent<MineRock>() != null
                || prefab.GetComponent<MineRock5>() != null
                || (prefab.GetComponent<Destructible>() != null
                    && prefab.GetComponent<Destructible>().m_destructibleType
                        != DestructibleType.Character);
        }

        /// <summary>
        /// Prefers the zone system's ground height where it has one, and falls back to the
        /// generator heightmap.
        /// </summary>
        internal static float GroundHeight(Vector3 position, WorldGenerator world)
        {
            var zones = ZoneSystem.instance;
            if (zones != null && zones.GetGroundHeight(position, out var height))
            {
                return height;
            }

            return world.GetHeight(position.x, position.z);
        }
    }
}
