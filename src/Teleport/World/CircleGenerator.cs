/*
 * Runs only on the server and, every ten seconds, tries to place ancient circles near each player.
 * The positions are the local player's and each peer's reference position. For each position it
 * tries the sealed-tower circle, ruins around placed boss-altar locations, and the 3×3 block of
 * rule cells around the player. A cell is first resumed from any stored blueprint operation for
 * its global key. Otherwise sampled terrain sites are tried, and the first valid one goes to the
 * registered temple builder, or the bare circle prefab is spawned when no builder is registered. A
 * Harmony postfix reports circle-ruin pieces as supported.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Public;
using PRIRONOR.Teleport.Rules;
using UnityEngine;

namespace PRIRONOR.Teleport.World;

internal sealed class CircleGenerator : MonoBehaviour
{
    private const float StructureClearance = 46f;
    /// <summary>
    /// A single WaitForSeconds instance is yielded by every loop iteration of the scan.
    /// </summary>
    private static readonly WaitForSeconds Delay = new WaitForSeconds(10f);
    /// <summary>
    /// Scratch lists are cleared before each use. _nearby is shared by TryResume and ValidSite, and
    /// ValidSite clears it, so a caller iterating _nearby must stop once it calls ValidSite.
    /// </summary>
    private readonly List<Vector3> _players = new List<Vector3>(16);
    private readonly List<ZDO> _nearby = new List<ZDO>(1024);
    private readonly List<Vector3> _sites = new List<Vector3>(32);
    private readonly SealedTowerCirclePlacement _towers = new SealedTowerCirclePlacement();
    /// <summary>
    /// This is the sector search radius ValidSite uses around a candidate's zone.
    /// </summary>
    private static readonly SimulationDistance Neighbours = new SimulationDistance(2, 0, true);

    /// <summary>
    /// Reflection accessor for ZoneSystem's private set of generated zones, read by ValidSite.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> Generated =
        AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones");

    /// <summary>
    /// These are prefixes matched with StartsWith, so location prefabs whose names only begin with
    /// one of these entries also count.
    /// </summary>
    private static readonly string[] BossAltars =
    {
        "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance",
    };

    private UnityEngine.Coroutine _scan;
    /// <summary>
    /// Static, so the missing-builder warning is logged at most once per process, even across
    /// several generator instances.
    /// </summary>
    private static bool _warnedBare;

    private void OnEnable()
    {
        // The coroutine lives only while the component is enabled, and re-enabling starts a fresh
        // loop.
        _scan = StartCoroutine(Scan());
    }

    private void OnDisable()
    {
        if (_scan != null)
        {
            StopCoroutine(_scan);
        }
        _scan = null;
    }

    private System.Collections.IEnumerator Scan()
    {
        // The first scan runs immediately, then repeats every ten seconds until OnDisable stops
        // the coroutine.
        while (true)
        {
            GenerateNearby();
            yield return Delay;
        }
    }

    private void GenerateNearby()
    {
        ZNet net = ZNet.instance;
        // Clients, disabled configuration, and any missing game singleton all make the scan a
        // no-op.
        if (net == null || !net.IsServer() || !TeleportPlugin.AncientCircles.Value
            || ZoneSystem.instance == null || ZDOMan.instance == null
            || WorldGenerator.instance == null || ZNetScene.instance == null)
        {
            return;
        }

        _players.Clear();
        // A dedicated server has no local player, so only peer positions are used there.
        if (Player.m_localPlayer != null)
        {
            _players.Add(Player.m_localPlayer.transform.position);
        }

        List<ZNetPeer> peers = net.GetPeers();
        for (int i = 0; i < peers.Count; i++)
        {
            if (peers[i] != null)
            {
                _players.Add(peers[i].m_refPos);
            }
        }

        // The world UID feeds every per-cell rule decision, so the same world always yields the
        // same circle cells, zones and rotations.
        long world = net.GetWorldUID();
        for (int p = 0; p < _players.Count; p++)
        {
            Vector3 player = _players[p];
            _towers.TryPlace(player);
            TryBossRuins(world, player);
            // The player's zone is mapped to a rule cell, and the 3×3 loop also tries its
            // neighbours. For example, cell (5,7) tries cells 4..6 by 6..8.
            int px = CircleWorldRules.Cell(CircleWorldRules.Zone(player.x));
            int pz = CircleWorldRules.Cell(CircleWorldRules.Zone(player.z));
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    TryCell(world, px + dx, pz + dz, player);
                }
            }
        }
    }

    private void TryCell(long world, int cx, int cz, Vector3 player)
    {
        ZoneSystem zones = ZoneSystem.instance;
        // A set global key means the cell already holds its circle, so it is checked before any
        // terrain sampling.
        string key = CircleWorldRules.GlobalKey(cx, cz);
        if (!CircleWorldRules.HasCircle(world, cx, cz) || zones.GetGlobalKey(key))
        {
            return;
        }

        int zx;
        int zz;
        CircleWorldRules.SelectedZone(world, cx, cz, out zx, out zz);
        CircleTerrainSites.Find(zx, zz, _sites);
        // TryResume returns true whenever a stored operation for this key exists, even if it did
        // not rebuild now. This keeps a second ruin from starting at a different site.
        if (TryResume(key, player, zx, zz, world, cx, cz))
        {
            return;
        }
        for (int i = 0; i < _sites.Count; i++)
        {
            Vector3 point = _sites[i];
            Vector3 offset = point - player;
            offset.y = 0f;
            // Only sites within 120 units horizontally of this player are considered.
            if (offset.sqrMagnitude > 120f * 120f)
            {
                continue;
            }
            if (!ValidSite(point, key))
            {
                continue;
            }

            // Deterministic yaw per cell. World and cell are XORed, the low 16 bits give 0..65535,
            // and % 360 folds that to 0..359 degrees, so 400 becomes 40°.
            Quaternion rotation = Quaternion.Euler(0f, ((world ^ ((long)cx << 32 ^ (uint)cz)) & 0xffff) % 360f, 0f);
            CircleTemplePlacement templeBuilder = TeleportApi.TempleBuilder as CircleTemplePlacement;
            // A registered builder that is currently unavailable ends this cell for the scan
            // instead of falling back to the bare prefab.
            if (templeBuilder != null && !templeBuilder.IsAvailable)
            {
                break;
            }
            if (TeleportApi.TempleBuilder != null)
            {
                // The builder's own completion callback sets the global key, so nothing is set
                // here. Only the first valid site is ever tried.
                TeleportApi.TempleBuilder.TryBuild(point, rotation, world, cx, cz, CircleWorldRules.IsGuild(world, cx, cz));
                return;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("MT_CirculoAntiguo");
            if (prefab == null)
            {
                return;
            }
            if (!_warnedBare)
            {
                _warnedBare = true;
                Debug.LogWarning("[PRIRONOR Teleport] No ruin builder (install PRIRONOR.Blueprints): ancient circles are placed without their ruins.");
            }
            // Flattens to 3.2 units, smooths out to 9, and paves 2.6. On failure no key is set, so
            // a later scan retries.
            if (!CircleTerrainSites.Level(point, 3.2f, 9f, 2.6f))
            {
                return;
            }

            GameObject instance = UnityEngine.Object.Instantiate(prefab, point + Vector3.up * 0.05f, rotation);
            ZNetView nview = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            // The key is set only once a valid networked instance exists.
            zones.SetGlobalKey(key);
            return;
        }
    }

    /// <summary>
    /// For each placed boss-altar location within 260 units, builds one ruin facing the altar on
    /// the first dry, valid point of three staggered rings. It requires an available temple
    /// builder.
    /// </summary>
    private void TryBossRuins(long world, Vector3 player)
    {
        if (TeleportApi.TempleBuilder == null || (TeleportApi.TempleBuilder is CircleTemplePlacement em && !em.IsAvailable))
        {
            return;
        }

        ZoneSystem zones = ZoneSystem.instance;
        foreach (ZoneSystem.LocationInstance location in zones.m_locationInstances.Values)
        {
            if (!location.m_placed || location.m_location == null || !IsBossAltar(location.m_location.m_prefabName))
            {
                continue;
            }
            Vector3 center = location.m_position;
            Vector3 offset = center - player;
            offset.y = 0f;
            if (offset.sqrMagnitude > 260f * 260f)
            {
                continue;
            }
            // Boss ruins get cell numbers from the altar position offset by 1000000. For example,
            // x = -320 gives 1000000 + (-20) = 999980.
            int cx = 1000000 + Mathf.RoundToInt(center.x / 16f);
            int cz = 1000000 + Mathf.RoundToInt(center.z / 16f);
            string key = CircleWorldRules.GlobalKey(cx, cz);
            if (zones.GetGlobalKey(key))
            {
                continue;
            }

            // The rings have radii 120, 145 and 170 with twelve 30° slots each. Each ring is
            // rotated a further 15°, so ring 1 starts at 15° and ring 2 at 30°.
            for (int ring = 0; ring < 3; ring++)
            {
                for (int slot = 0; slot < 12; slot++)
                {
                    float angle = (slot * 30f + ring * 15f) * Mathf.Deg2Rad;
                    float distance = 120f + ring * 25f;
                    Vector3 point = center + new Vector3(Mathf.Sin(angle) * distance, 0f, Mathf.Cos(angle) * distance);
                    if (!CircleTerrainSites.IsDryFlat(ref point) || !ValidSite(point, key))
                    {
                        continue;
                    }
                    Vector3 towardAltar = center - point;
                    towardAltar.y = 0f;
                    Quaternion rotation = Quaternion.LookRotation(towardAltar);
                    TeleportApi.TempleBuilder.TryBuild(point, rotation, world, cx, cz, false);
                    // At most one boss ruin is requested per call.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Matches by ordinal prefix, and a null or empty name never matches.
    /// </summary>
    private static bool IsBossAltar(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }
        for (int i = 0; i < BossAltars.Length; i++)
        {
            if (name.StartsWith(BossAltars[i], StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Finds a stored blueprint operation for this cell in the sectors around its selected zone. It
    /// reissues the build at the stored origin and yaw when the player is within 120 units and the
    /// site is still valid.
    /// </summary>
    private bool TryResume(string key, Vector3 player, int zx, int zz, long world, int cx, int cz)
    {
        if (TeleportApi.TempleBuilder == null || (TeleportApi.TempleBuilder is CircleTemplePlacement available && !available.IsAvailable))
        {
            return false;
        }
        _nearby.Clear();
        ZDOMan.instance.FindSectorObjects(new Vector2s(zx, zz), new SimulationDistance(2, 0, true), _nearby, null);
        for (int i = 0; i < _nearby.Count; i++)
        {
            ZDO zdo = _nearby[i];
            if (zdo == null || zdo.GetString("mt_blueprint_operation_v2", string.Empty) != key)
            {
                continue;
            }
            // The NaN defaults make a missing origin or yaw fail the finite checks, so such
            // records are skipped.
            Vector3 origin = zdo.GetVec3("mt_blueprint_origin_v2",
                new Vector3(float.NaN, float.NaN, float.NaN));
            if (!global::PRIRONOR.Foundation.Public.Construction.ConstructionValidationRules.IsFinite(origin.x) || !global::PRIRONOR.Foundation.Public.Construction.ConstructionValidationRules.IsFinite(origin.y) || !global::PRIRONOR.Foundation.Public.Construction.ConstructionValidationRules.IsFinite(origin.z))
            {
                continue;
            }
            float yaw = zdo.GetFloat("mt_blueprint_yaw_v2", float.NaN);
            if (!global::PRIRONOR.Foundation.Public.Construction.ConstructionValidationRules.IsFinite(yaw))
            {
                continue;
            }
            Vector3 offset = origin - player;
            offset.y = 0f;
            if (offset.sqrMagnitude <= 120f * 120f && ValidSite(origin, key))
            {
                TeleportApi.TempleBuilder.TryBuild(origin, Quaternion.Euler(0f, yaw, 0f), world, cx, cz,
                    CircleWorldRules.IsGuild(world, cx, cz));
            }
            // Returns right after ValidSite, which has cleared _nearby, so the loop never reads
            // the emptied list.
            return true;
        }
        return false;
    }

    /// <summary>
    /// A candidate is valid only if all nine zones around it are generated and loaded. It must also
    /// lie outside any no-build location, with no blocking object within 46 units horizontally.
    /// </summary>
    private bool ValidSite(Vector3 candidate, string operationId)
    {
        ZoneSystem zones = ZoneSystem.instance;
        ZNetScene scene = ZNetScene.instance;
        Vector2s zone = ZoneSystem.GetZone(candidate);
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                Vector2s neighbour = new Vector2s(zone.x + dx, zone.y + dz);
                // A zone that is not generated or not loaded may still gain objects, so the site
                // is refused until all nine are ready.
                if (!Generated(zones).Contains(neighbour) || !zones.IsZoneLoaded(neighbour))
                {
                    return false;
                }
            }
        }
        if (Location.IsInsideNoBuildLocation(candidate))
        {
            return false;
        }
        _nearby.Clear();
        ZDOMan.instance.FindSectorObjects(zone, Neighbours, _nearby, null);
        // This is the squared 46-unit radius, compared against squared horizontal distance with no
        // square root.
        float maximum = 46f * 46f;
        for (int i = 0; i < _nearby.Count; i++)
        {
            ZDO zdo = _nearby[i];
            if (zdo == null || !zdo.IsValid())
            {
                continue;
            }
            Vector3 delta = zdo.GetPosition() - candidate;
            if (delta.x * delta.x + delta.z * delta.z > maximum)
            {
                continue;
            }
            string operation = zdo.GetString("mt_blueprint_operation_v2", string.Empty);
            bool foreignRuin = CircleWorldRules.BlocksPlacement(zdo.GetPrefab() == "MT_CirculoAntiguo".GetStableHashCode(), zdo.GetLong(ZDOVars.s_creator, 0L), operation, operationId);
            if (foreignRuin)
            {
                return false;
            }
            // Objects of this same operation never block it, so a partly built ruin does not
            // prevent its own resumption.
            if (operation == operationId || scene == null)
            {
                continue;
            }
            GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
            // Any building piece, destructible structure, location proxy or dungeon within range
            // blocks the site.
            if (prefab != null && (prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null
                || prefab.GetComponent<LocationProxy>() != null || prefab.GetComponent<DungeonGenerator>() != null))
            {
                return false;
            }
        }
        return true;
    }

}

[HarmonyPatch(typeof(WearNTear), "HaveSupport")]
internal static class CircleRuinSupportPatch
{
    private static readonly AccessTools.FieldRef<WearNTear, ZNetView> View =
        AccessTools.FieldRefAccess<WearNTear, ZNetView>("m_nview");

    /// <summary>
    /// Runs only after the original check found no support. If the object's ZDO operation id starts
    /// with "mt_circulo_c_", support is forced to true.
    /// </summary>
    private static void Postfix(WearNTear __instance, ref bool __result)
    {
        if (__result)
        {
            return;
        }
        ZNetView nview = View(__instance);
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        string operation = nview.GetZDO().GetString("mt_blueprint_operation_v2", string.Empty);
        if (operation.StartsWith("mt_circulo_c_", StringComparison.Ordinal))
        {
            __result = true;
        }
    }
}
