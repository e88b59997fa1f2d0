/*
 * Runs on the server every 15 seconds and checks the cell around the local player and each peer's
 * reference position. Cells chosen by AdventurerRestRules get one camp, recorded by a global key
 * so it is built at most once. Up to six candidate zones are tried. The first one that is within
 * 150 m of that position, on flat dry buildable ground, fully generated and loaded, and free of
 * built or player-created objects gets the six camp pieces and two adventurers. The first
 * adventurer becomes an explorer, and SpawnPlacement nudges bodies out of geometry.
 */
using System.Collections.Generic;
using HarmonyLib;
using BepInEx.Logging;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Companions.World
{
    /// <summary>Builds sparse adventurer camps when a player approaches a deterministic spot.</summary>
    internal sealed class AdventurerRestSpawner : MonoBehaviour
    {
        /// <summary>
        /// Interval of the scan coroutine, cached once as Delay.
        /// </summary>
        private const float ScanSeconds = 15f;
        private const float ActivationRange = 150f;
        /// <summary>
        /// Radius around a site that must hold no piece and no object with a creator id.
        /// </summary>
        private const float PieceClearance = 40f;
        /// <summary>
        /// Largest allowed height difference in metres between the highest and lowest of five
        /// samples across the camp.
        /// </summary>
        private const float MaxSlope = 2.5f;
        private static readonly WaitForSeconds Delay = new WaitForSeconds(ScanSeconds);
        private static readonly SimulationDistance Neighbours = new SimulationDistance(1, 0, true);
        /// <summary>
        /// Reflection accessor for ZoneSystem's private generated-zone set; Ready uses it to
        /// require that the site and its neighbours were generated.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones =
            AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

        private ManualLogSource _logger;
        private Coroutine _scan;
        /// <summary>
        /// Reused buffers: _zdos collects sector objects in Ready, and _peers holds the positions
        /// scanned in each pass.
        /// </summary>
        private readonly List<ZDO> _zdos = new List<ZDO>(512);
        private readonly List<Vector3> _peers = new List<Vector3>(16);

        /// <summary>
        /// Offsets are metres in the camp's local frame before the shared yaw is applied; the
        /// second name is used when the first prefab is missing.
        /// </summary>
        private static readonly CampPiece[] CampPieces =
        {
            new CampPiece("fire_pit", null, 0f, 0f, 0f),
            new CampPiece("MT_Gremio_carpa", "bed", -5.5f, 3f, 120f),
            new CampPiece("MT_Gremio_carpa", "bed", 5.5f, 3f, 240f),
            new CampPiece("piece_bench01", null, 0f, -3.2f, 0f),
            new CampPiece("MT_Gremio_barril", null, 4f, -3.5f, 30f),
            new CampPiece("piece_groundtorch_wood", null, -3.5f, -4f, 0f)
        };

        internal void Initialize(ManualLogSource logger)
        {
            _logger = logger;
            // Starts the loop once; a repeated Initialize only replaces the logger.
            if (_scan == null) _scan = StartCoroutine(Loop());
        }

        private void OnDisable()
        {
            // Clearing _scan lets a later Initialize restart the loop.
            if (_scan != null) StopCoroutine(_scan);
            _scan = null;
        }

        private System.Collections.IEnumerator Loop()
        {
            while (true)
            {
                Scan();
                yield return Delay;
            }
        }

        private void Scan()
        {
            ZNet net = ZNet.instance;
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            WorldGenerator world = WorldGenerator.instance;
            // Only the server places camps, and only after all four world singletons exist.
            if (net == null || !net.IsServer() || zones == null || scene == null || world == null) return;

            _peers.Clear();
            // The local player covers a host who also plays; each peer contributes its reference
            // position.
            if (Player.m_localPlayer != null) _peers.Add(Player.m_localPlayer.transform.position);
            List<ZNetPeer> peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++) if (peers[i] != null) _peers.Add(peers[i].m_refPos);
            long worldId = net.GetWorldUID();
            for (int i = 0; i < _peers.Count; i++) TrySpot(worldId, _peers[i], zones, scene, world);
        }

        /// <summary>
        /// Example: x = 1000 gives zone floor(1032/64) = 16 and cell 1, while x = -40 gives zone -1
        /// and cell -1. A cell without a spot, or one whose global key is already set, is skipped.
        /// </summary>
        private void TrySpot(long worldId, Vector3 peer, ZoneSystem zones, ZNetScene scene, WorldGenerator world)
        {
            int cellX = AdventurerRestRules.Cell(AdventurerRestRules.Zone(peer.x));
            int cellZ = AdventurerRestRules.Cell(AdventurerRestRules.Zone(peer.z));
            if (!AdventurerRestRules.HasSpot(worldId, cellX, cellZ)) return;
            string key = AdventurerRestRules.GlobalKey(cellX, cellZ);
            if (zones.GetGlobalKey(key)) return;
            GameObject prefab = scene.GetPrefab(AdventurerPrefabRegistrar.PrefabId);
            if (prefab == null) return;

            // Each attempt yields a zone inside the cell's inner area, and the site is that zone's
            // centre (zone times 64).
            for (int attempt = 0; attempt < 6; attempt++)
            {
                AdventurerRestRules.SpotZone(worldId, cellX, cellZ, attempt, out int zoneX, out int zoneZ);
                Vector3 site = new Vector3(zoneX * 64f, 0f, zoneZ * 64f);
                float dx = peer.x - site.x, dz = peer.z - site.z;
                // Candidates farther than 150 m from this position are skipped, so a camp appears
                // only near someone.
                if (dx * dx + dz * dz > ActivationRange * ActivationRange) continue;
                if (!ValidGround(ref site, world)) continue;
                if (!Ready(site, scene)) continue;
                // TryFree may move the site up to 7.5 m to find room for a body.
                if (!SpawnPlacement.TryFree(ref site)) continue;
                // The key is set before spawning, so positions later in this pass and later scans
                // never place a second camp in this cell.
                zones.SetGlobalKey(key);
                // One layout per rest: a used tent faces the same way as the bench
                // and the fire, rather than five pieces each picking their own yaw.
                float yaw = UnityEngine.Random.Range(0f, 360f);
                for (int i = 0; i < CampPieces.Length; i++) PlaceCampPiece(CampPieces[i], site, yaw, scene, world);
                for (int i = 0; i < AdventurerRestRules.AdventurersPerSpot; i++)
                {
                    // Two adventurers sit opposite each other on a 3 m circle, at 0.6 and π + 0.6
                    // radians, lifted 0.2 m and turned toward the camp centre.
                    float angle = i * Mathf.PI + 0.6f;
                    Vector3 point = site + new Vector3(Mathf.Cos(angle) * 3.0f, 0f, Mathf.Sin(angle) * 3.0f);
                    point.y = Ground(point, world) + 0.2f;
                    SpawnPlacement.TryFree(ref point);
                    // Tag only one arrival.
                    GameObject instance = Object.Instantiate(prefab, point, Quaternion.LookRotation(site - point));
                    if (i == 0) ExplorerEncounter.Assign(instance);
                }
                _logger?.LogInfo("Placed adventurers' resting spot in cell " + cellX + "," + cellZ + ".");
                return;
            }
        }

        /// <summary>
        /// Rotates the local offset by the camp yaw and drops the piece to ground height; the
        /// piece's own yaw is added on top of the camp yaw.
        /// </summary>
        private static void PlaceCampPiece(CampPiece piece, Vector3 site, float yaw, ZNetScene scene, WorldGenerator world)
        {
            GameObject prefab = scene.GetPrefab(piece.Prefab);
            if (prefab == null && piece.Fallback != null) prefab = scene.GetPrefab(piece.Fallback);
            if (prefab == null) return;
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 position = site + rotation * new Vector3(piece.X, 0f, piece.Z);
            position.y = Ground(position, world);
            scene.SpawnObject(position, rotation * Quaternion.Euler(0f, piece.Yaw, 0f), prefab);
        }

        /// <summary>
        /// Rejects no-biome and ocean sites, centres less than 3 m above water, and no-build
        /// locations. It then compares the centre with four points 8 m away along each axis.
        /// Heights 20, 21, 19.5, 22 and 20.5 give a spread of 2.5 and pass, while 23 anywhere would
        /// fail. site.y is set as a side effect.
        /// </summary>
        private static bool ValidGround(ref Vector3 site, WorldGenerator world)
        {
            float center = world.GetHeight(site.x, site.z);
            Heightmap.Biome biome = world.GetBiome(new Vector3(site.x, center, site.z));
            if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean) return false;
            if (center < ZoneSystem.instance.m_waterLevel + 3f) return false;
            site.y = center;
            if (Location.IsInsideNoBuildLocation(site)) return false;
            // Sample the far side of the whole camp footprint: a tent's door and a
            // bench must not hang over a cliff whose face happens to sit at the centre.
            float low = center, high = center;
            for (int i = 0; i < 4; i++)
            {
                float height = world.GetHeight(site.x + (i == 0 ? -8f : i == 1 ? 8f : 0f), site.z + (i == 2 ? -8f : i == 3 ? 8f : 0f));
                low = Mathf.Min(low, height);
                high = Mathf.Max(high, height);
            }
            return high - low <= MaxSlope;
        }

        /// <summary>
        /// Requires the site's zone and all eight neighbours to be generated and loaded. It then
        /// scans nearby sector objects within 40 m horizontally, and any object with a creator id
        /// or a Piece-bearing prefab blocks the site.
        /// </summary>
        private bool Ready(Vector3 site, ZNetScene scene)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZDOMan zdoManager = ZDOMan.instance;
            if (zdoManager == null) return false;
            Vector2s zone = ZoneSystem.GetZone(site);
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                Vector2s sample = new Vector2s(zone.x + dx, zone.y + dz);
                if (!GeneratedZones(zones).Contains(sample) || !zones.IsZoneLoaded(sample)) return false;
            }
            _zdos.Clear();
            zdoManager.FindSectorObjects(zone, Neighbours, _zdos);
            const float rangeSquared = PieceClearance * PieceClearance;
            for (int i = 0; i < _zdos.Count; i++)
            {
                ZDO zdo = _zdos[i];
                if (zdo == null) continue;
                Vector3 delta = zdo.GetPosition() - site;
                if (delta.x * delta.x + delta.z * delta.z > rangeSquared) continue;
                if (zdo.GetLong(ZDOVars.s_creator) != 0) return false;
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab != null && prefab.GetComponent<Piece>() != null) return false;
            }
            return true;
        }
        /// <summary>
        /// Prefers the loaded ground height and falls back to the generator's height.
        /// </summary>
        private static float Ground(Vector3 p, WorldGenerator world)
        {
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.GetGroundHeight(p, out float height) ? height : world.GetHeight(p.x, p.z);
        }

        private sealed class CampPiece
        {
            internal readonly string Prefab;
            internal readonly string Fallback;
            internal readonly float X, Z, Yaw;
            internal CampPiece(string prefab, string fallback, float x, float z, float yaw)
            {
                Prefab = prefab; Fallback = fallback; X = x; Z = z; Yaw = yaw;
            }
        }
    }

    /// <summary>
    /// Acts only on the instance's owner: it writes the explorer role to the ZDO, then refreshes
    /// the name and the spell caster.
    /// </summary>
    internal static class ExplorerEncounter
    {
        internal static void Assign(GameObject instance)
        {
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            view.GetZDO().Set(Runtime.CompanionKeys.Role, (int)Backpack.AdventurerRole.Explorer, false);
            Runtime.CompanionNpc npc = instance.GetComponent<Runtime.CompanionNpc>();
            npc?.ApplyIdentityName();
            // The body bound its spell caster for the role it rolled when enabled; bind it again for the explorer.
            npc?.RebindSpellCaster();
        }
    }

    /// <summary>Clear a natural footprint for the body.</summary>
    internal static class SpawnPlacement
    {
        /// <summary>
        /// Capsule radius and height of the body, and the most a point may rise to stand on a solid
        /// surface.
        /// </summary>
        private const float Radius = 0.45f, Height = 1.8f, MaxStep = 1.5f;
        // Resolve the documented layer names on first real use, after Valheim's mask array exists.
        private static int _mask;
        private static int Mask
        {
            get
            {
                if (_mask == 0) _mask = LayerMask.GetMask(new string[] { "Default", "static_solid", "Default_small", "piece", "vehicle" });
                return _mask;
            }
        }

        /// <summary>
        /// Tries the point itself, then rings at 1.5, 3, 4.5, 6 and 7.5 m with eight directions
        /// each, re-grounded 0.2 m up. Each ring's directions are rotated by its radius in radians.
        /// When nothing fits it returns false and leaves the point unchanged.
        /// </summary>
        internal static bool TryFree(ref Vector3 point)
        {
            if (Fits(ref point)) return true;
            for (float distance = MaxStep; distance <= 8f; distance += MaxStep)
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI / 4f + distance;
                    Vector3 candidate = point + new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(candidate, out float gy))
                        candidate.y = gy + 0.2f;
                    if (Fits(ref candidate)) { point = candidate; return true; }
                }
            return false;
        }
        /// <summary>
        /// When the capsule overlaps something, it retries standing on the solid height if that is
        /// at most 1.5 m above the point; p moves only on success.
        /// </summary>
        private static bool Fits(ref Vector3 p)
        {
            if (Clear(p)) return true;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(p, out float solid)) return false;
            if (solid - p.y > MaxStep) return false;
            Vector3 candidate = new Vector3(p.x, solid + 0.2f, p.z);
            if (!Clear(candidate)) return false;
            p = candidate;
            return true;
        }

        /// <summary>
        /// The capsule runs from 0.15 m above the feet plus the radius up to the head, and trigger
        /// colliders are ignored.
        /// </summary>
        private static bool Clear(Vector3 feet)
        {
            return !Physics.CheckCapsule(feet + Vector3.up * (Radius + 0.15f),
                feet + Vector3.up * (Height - Radius), Radius, Mask, QueryTriggerInteraction.Ignore);
        }
    }
}
