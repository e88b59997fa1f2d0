/*
 * Places one ancient circle on the highest open roof of the nearest placed Hildir_plainsfortress
 * location once a player is within 120 units. A global key per location zone records completion.
 * Before spawning, it checks for an existing circle tagged with that key in the surrounding
 * sectors, and if one is found it only sets the key. The roof is chosen by downward raycasts over
 * a grid above the location, accepting only flat, fixed surfaces that are wide and clear enough.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Teleport.World;

internal sealed class SealedTowerCirclePlacement
{
    internal const string SiteKey = "mt_circulo_sealed_tower";
    private const string LocationName = "Hildir_plainsfortress";
    private readonly List<ZDO> _nearby = new List<ZDO>(512);

    internal void TryPlace(Vector3 player)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (!zones.FindClosestLocation(LocationName, player, out ZoneSystem.LocationInstance location)
            || !location.m_placed)
        {
            return;
        }

        Vector3 offset = player - location.m_position;
        offset.y = 0f;
        if (offset.sqrMagnitude > 120f * 120f)
        {
            return;
        }

        Vector2s zone = ZoneSystem.GetZone(location.m_position);
        string key = SiteKey + "_" + zone.x + "_" + zone.y;
        if (zones.GetGlobalKey(key))
        {
            return;
        }
        for (int dx = -1; dx <= 1; dx++)
        {
            for (int dz = -1; dz <= 1; dz++)
            {
                Vector2s neighbour = new Vector2s(zone.x + dx, zone.y + dz);
                // All nine zones must be loaded and ready for default objects before the search or
                // spawn, otherwise the method returns and retries on a later scan.
                if (!zones.IsZoneLoaded(neighbour) || !zones.IsZoneReadyForType(neighbour, ZDO.ObjectType.Default))
                {
                    return;
                }
            }
        }

        _nearby.Clear();
        ZDOMan.instance.FindSectorObjects(zone, Neighbours, _nearby, null);
        int prefab = "MT_CirculoAntiguo".GetStableHashCode();
        for (int i = 0; i < _nearby.Count; i++)
        {
            ZDO zdo = _nearby[i];
            if (zdo != null && zdo.GetPrefab() == prefab && zdo.GetString(SiteKey, string.Empty) == key)
            {
                zones.SetGlobalKey(key);
                return;
            }
        }

        GameObject prefabObject = ZNetScene.instance.GetPrefab("MT_CirculoAntiguo");
        if (prefabObject == null || !TryRoof(location.m_position, out Vector3 point))
        {
            return;
        }

        ZNetView nview = UnityEngine.Object.Instantiate(prefabObject,
            point + Vector3.up * 0.05f, Quaternion.identity).GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        ZDO placed = nview.GetZDO();
        // Tagging the circle with the key lets the existence check above recognise it later.
        placed.Set(SiteKey, key);
        placed.Set("mt_circulo_dueno", 1);
        zones.SetGlobalKey(key);
    }

    private static readonly SimulationDistance Neighbours = new SimulationDistance(1, 0, true);
    private static readonly int SurfaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
        "piece", "terrain");

    /// <summary>
    /// Casts a 7×7 grid at 2-unit steps from 150 above the origin. It keeps the highest hit that is
    /// at least 10 above the origin and passes the floor, support and clearance checks.
    /// </summary>
    private static bool TryRoof(Vector3 origin, out Vector3 point)
    {
        point = Vector3.zero;
        float best = float.NegativeInfinity;
        for (int x = -6; x <= 6; x += 2)
        {
            for (int z = -6; z <= 6; z += 2)
            {
                if (!Physics.Raycast(origin + new Vector3(x, 150f, z), Vector3.down, out RaycastHit hit,
                    150f, SurfaceMask, QueryTriggerInteraction.Ignore) || hit.point.y < origin.y + 10f
                    || hit.point.y <= best || !IsFixedFloor(hit) || !SupportsCircle(hit.point)
                    || Physics.CheckBox(hit.point + Vector3.up * 1.65f, new Vector3(2.1f, 1.2f, 2.1f),
                        Quaternion.identity, SurfaceMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                best = hit.point.y;
                point = hit.point;
            }
        }
        return !float.IsNegativeInfinity(best);
    }

    /// <summary>
    /// Nine by nine rays cover ±2 units at 0.5 spacing. Each starts 0.25 above and reaches 0.15
    /// below the point, and every ray must hit fixed floor.
    /// </summary>
    private static bool SupportsCircle(Vector3 point)
    {
        for (int x = -4; x <= 4; x++)
        {
            for (int z = -4; z <= 4; z++)
            {
                if (!Physics.Raycast(point + new Vector3(x * .5f, .25f, z * .5f), Vector3.down,
                    out RaycastHit hit, .4f, SurfaceMask, QueryTriggerInteraction.Ignore) || !IsFixedFloor(hit))
                {
                    return false;
                }
            }
        }
        return true;
    }

    private static bool IsFixedFloor(RaycastHit hit)
    {
        // A normal y of at least 0.98 allows a tilt of about 11.5°. Doors and teleport circles are
        // rejected, as are pieces placed by players.
        if (hit.normal.y < .98f || hit.collider.GetComponentInParent<Door>() != null
            || hit.collider.GetComponentInParent<PRIRONOR.Teleport.Circles.TeleportCircle>() != null)
        {
            return false;
        }
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        return piece == null || !piece.IsPlacedByPlayer();
    }
}
