/*
 * Runs a one-time, server-side cleanup of a generated site. Apply checks that no player-built
 * object stands near the anchor, then levels the ground with one cut per house-floor group or a
 * single cut at the origin. It then destroys the objects that a caller-supplied predicate marks as
 * obsolete access, and finally flags the anchor's ZDO so the work does not repeat. Any step that
 * cannot finish returns before the flag is set, so a later call retries. NaturalGroundKeeper
 * separately removes natural obstacles (trees, rocks, destructibles) within a radius of its
 * object, every 30 seconds, on the owning server.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using PRIRONOR.Foundation.Public.Construction;

namespace PRIRONOR.Foundation.Public.World;

public static class GeneratedSiteUpgrade
{
    /// <summary>
    /// Stored as a bool on the anchor's ZDO; once it is true, Apply returns immediately.
    /// </summary>
    private const string RevisionKey = "mt_site_earth_access_v1";
    private static readonly SimulationDistance Neighbours = new SimulationDistance(1, 0, true);

    public static void Apply(ZNetView anchor, Vector3 origin, Quaternion rotation, float radius,
        Func<GameObject, Vector3, bool> obsoleteAccess,
        bool houseFloors = false, bool settleGround = true)
    {
        // The work runs only on the server and only while it owns the anchor.
        if (anchor == null || !anchor.IsValid() || !anchor.IsOwner() || ZNet.instance == null ||
            !ZNet.instance.IsServer() || ZNetScene.instance == null || ZDOMan.instance == null ||
            anchor.GetZDO().GetBool(RevisionKey)) return;
        var nearby = new List<ZDO>();
        // Leave the site alone once any player-built object stands near it.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), Neighbours, nearby);
        foreach (var zdo in nearby)
        {
            var offset = zdo.GetPosition() - origin; offset.y = 0f;
            // The check covers the radius plus 4 metres horizontally; objects with a zero creator
            // id are not treated as player-built.
            if (offset.sqrMagnitude > (radius + 4f) * (radius + 4f) ||
                zdo.GetLong(ZDOVars.s_creator) == 0L) continue;
            return;
        }
        if (houseFloors)
        {
            // With houseFloors set, settleGround is ignored and only the floor footprints are cut.
            if (!RepairHouseFloors(nearby, origin, radius)) return;
        }
        else if (settleGround && !TerrainSettle.TrySettle(origin, radius, blend: 4f)) return;
        var inverse = Quaternion.Inverse(rotation);
        foreach (var zdo in nearby)
        {
            var local = inverse * (zdo.GetPosition() - origin);
            // Positions are expressed in the site's rotated frame, which is what the predicate
            // receives; anything more than 4 metres above or below the origin is left in place.
            if (Mathf.Abs(local.y) > 4f) continue;
            var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (instance == null || obsoleteAccess == null || !obsoleteAccess(instance, local) ||
                local.x * local.x + local.z * local.z > radius * radius) continue;
            var view = instance.GetComponent<ZNetView>();
            // An object owned by another peer is not destroyed here; Apply stops without setting
            // the flag and retries on a later call, and objects already destroyed stay gone.
            if (view != null && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(instance);
            else if (view != null && view.IsValid()) return;
        }
        // Set last so that any partial run is repeated.
        anchor.GetZDO().Set(RevisionKey, true);
    }

    static bool RepairHouseFloors(List<ZDO> nearby, Vector3 origin, float radius)
    {
        var groups = new List<Bounds>();
        // Adopt only floor pieces' footprints, not neighbouring walls.
        foreach (var zdo in nearby)
        {
            var offset = zdo.GetPosition() - origin; offset.y = 0f;
            // Uses the plain radius, which is tighter than the player-built check's radius plus 4.
            if (offset.sqrMagnitude > radius * radius) continue;
            var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (instance == null || !BlueprintRules.IsFloorPrefab(Utils.GetPrefabName(instance)))
                continue;
            var pieces = instance.GetComponentsInChildren<Renderer>();
            if (pieces.Length == 0) continue;
            var bounds = pieces[0].bounds;
            // A floor piece's footprint is the union of all its child renderer bounds.
            for (int i = 1; i < pieces.Length; i++) bounds.Encapsulate(pieces[i].bounds);
            // The default vertical tolerance is infinite, so touching floors merge whatever their
            // heights.
            TerrainFootprintGroups.Add(groups, bounds);
        }
        for (int i = 0; i < groups.Count; i++)
        {
            var footprint = groups[i];
            // The cut centre sits 0.05 above the group's lowest point.
            var center = new Vector3(footprint.center.x, footprint.min.y + 0.05f, footprint.center.z);
            // Example: extents of 3 and 4 give 5 plus the 0.75 margin, a radius of 5.75.
            var localRadius = TerrainFoundationRules.CoverRadius(footprint.extents.x,
                footprint.extents.z, 0.75f);
            // Returns false on the first failed cut; groups settled before it keep their change.
            if (!TerrainSettle.TrySettle(center, localRadius, blend: 4f)) return false;
        }
        return true;
    }
}

public sealed class NaturalGroundKeeper : MonoBehaviour
{
    private const float Every = 30f;
    private static readonly SimulationDistance Neighbours = new SimulationDistance(1, 0, true);
    /// <summary>
    /// Scratch list shared by all keepers, cleared before and after each Clean so no keeper sees
    /// another's results.
    /// </summary>
    private static readonly List<ZDO> Nearby = new List<ZDO>(512);
    /// <summary>
    /// Maps a prefab hash to its verdict; hashes with no prefab are not cached and are checked
    /// again next time.
    /// </summary>
    private static readonly Dictionary<int, bool> Natural = new Dictionary<int, bool>();
    /// <summary>
    /// Horizontal radius in metres around this object's position.
    /// </summary>
    public float Radius = 12f;
    private ZNetView _view;

    public static void Keep(GameObject anchor, float radius)
    {
        if (anchor == null || radius <= 0f) return;
        var keeper = anchor.GetComponent<NaturalGroundKeeper>();
        // A second call never shrinks the radius: Keep(8) after Keep(12) leaves 12.
        if (keeper == null) { keeper = anchor.AddComponent<NaturalGroundKeeper>(); keeper.Radius = radius; }
        else keeper.Radius = Mathf.Max(keeper.Radius, radius);
    }

    private void Awake() => _view = GetComponent<ZNetView>();

    /// <summary>
    /// The random first delay of 2 to 6 seconds spreads keepers created together over different
    /// frames.
    /// </summary>
    private void OnEnable() => InvokeRepeating(nameof(Clean), UnityEngine.Random.Range(2f, 6f), Every);
    private void OnDisable() => CancelInvoke(nameof(Clean));

    private void Clean()
    {
        if (_view == null || !_view.IsValid() || !_view.IsOwner() || ZNet.instance == null ||
            !ZNet.instance.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;
        var center = transform.position;
        var zone = ZoneSystem.GetZone(center);
        float limit = Radius * Radius;
        Nearby.Clear();
        ZDOMan.instance.FindSectorObjects(zone, Neighbours, Nearby);
        for (int i = 0; i < Nearby.Count; i++)
        {
            var zdo = Nearby[i];
            if (zdo == null || !zdo.IsValid() || zdo.GetLong(ZDOVars.s_creator) != 0L) continue;   // never player work
            var offset = zdo.GetPosition() - center; offset.y = 0f;
            if (offset.sqrMagnitude > limit || !IsNatural(zdo.GetPrefab())) continue;
            var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
            // Loaded objects are destroyed through the scene; unloaded ones are removed by
            // destroying their ZDO.
            if (instance != null) ZNetScene.instance.Destroy(instance);
            else ZDOMan.instance.DestroyZDO(zdo);
        }
        Nearby.Clear();
    }

    // Only path/access occupants. Tables, beds, doors, player pieces, and pickables remain valid.
    private static bool IsNatural(int prefabHash)
    {
        if (Natural.TryGetValue(prefabHash, out bool known)) return known;
        var prefab = ZNetScene.instance.GetPrefab(prefabHash);
        bool value = IsNaturalObstacle(prefab);
        if (prefab != null) Natural[prefabHash] = value;
        return value;
    }

    // Exposed so the rule is testable without a prefab hash registry.
    public static bool IsNaturalObstacle(GameObject prefab)
    {
        if (prefab == null || prefab.GetComponent<Piece>() != null ||
            prefab.GetComponent<Character>() != null || prefab.GetComponent<ItemDrop>() != null ||
            prefab.GetComponent<Container>() != null || prefab.GetComponent<Pickable>() != null ||
            prefab.GetComponent<SpawnArea>() != null || prefab.GetComponent<CreatureSpawner>() != null)
            return false;
        var destructible = prefab.GetComponent<Destructible>();
        // Trees, logs, mine rocks and destructibles count, except destructibles typed Character;
        // the exclusions above take precedence, so a tree prefab that is also a Piece is kept.
        return prefab.GetComponent<TreeBase>() != null || prefab.GetComponent<TreeLog>() != null ||
            prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null ||
            (destructible != null && destructible.m_destructibleType != DestructibleType.Character);
    }
}
