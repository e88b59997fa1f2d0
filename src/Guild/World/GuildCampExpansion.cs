/*
 * Upgrades a settled camp in place, using its persistent anchor. Layout turns camp-local X/Z
 * offsets into world space, and every other method uses the same frame. Ensure runs only on the
 * owning server peer. On every call it clears creator-less walls in the north gap. Once per anchor
 * it also checks prefabs, settles the ground under the circle and spawns each rule piece that is
 * not already there. ClearStaticGateways works on loaded physics colliders rather than saved
 * objects, so it only reaches what is currently in the scene.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Guild.World;

/// <summary>Upgrades one existing camp once after it is settled: north gateway, centre circle and watch towers.</summary>
internal static class GuildCampExpansion
{
    /// <summary>
    /// Saved as a bool on the anchor's ZDO only at the end of a full pass. An early return leaves
    /// it unset, so the upgrade is tried again on a later call.
    /// </summary>
    const string ExpansionKey = "mt_guild_camp_expansion_v1";
    /// <summary>
    /// The frame is the anchor turned 180 degrees about Y, shifted 4 units along the turned -Z. For
    /// an unrotated anchor at (0,0,0), (0,0,-4) maps to about (0,0,4), so the origin sits 4 units
    /// along the anchor's forward axis, and local +Z points back toward the anchor.
    /// </summary>
    internal static void Layout(Transform anchor, out Vector3 origin, out Quaternion rotation)
    {
        // Reuse the exact persistent anchor; no parallel layout state is introduced.
        rotation = anchor.rotation * Quaternion.Euler(0f, -180f, 0f);
        origin = anchor.position + rotation * new Vector3(0f, 0f, -4f);
    }

    /// <summary>
    /// Tests each axis separately with 0.25 units of slack, so a fence at (1.1, 7.9) matches the
    /// gap at (1, 8). Non-fence kinds never match.
    /// </summary>
    internal static bool IsRemovedNorthFence(GuildCampPiecePlacement placement)
    {
        if (placement.Kind != GuildCampPieceKind.Fence) return false;
        for (var i = 0; i < GuildCampExpansionRules.RemovedFences.Length; i++)
        {
            var fence = GuildCampExpansionRules.RemovedFences[i];
            if (Mathf.Abs(placement.X - fence[0]) < 0.25f &&
                Mathf.Abs(placement.Z - fence[1]) < 0.25f) return true;
        }
        return false;
    }

    /// <summary>
    /// A null anchor is ignored. Stakes with a valid network view are left to RemoveOpenedFences.
    /// </summary>
    internal static void ClearStaticGateways(Transform anchor)
    {
        if (anchor == null) return;
        Layout(anchor, out var origin, out var rotation);
        for (var i = 0; i < GuildCampExpansionRules.RemovedFences.Length; i++)
        {
            var fence = GuildCampExpansionRules.RemovedFences[i];
            DisableBlockingFenceCollidersAt(
                origin + rotation * new Vector3(fence[0], 0f, fence[1]), 1.5f);
        }
        // Keep both camp mouths on the centre line open.
        DisableBlockingFenceCollidersAt(origin + rotation * new Vector3(0f, 0f, -8f), 1.4f);
        DisableBlockingFenceCollidersAt(origin + rotation * new Vector3(0f, 0f, 8f), 1.4f);
    }

    /// <summary>
    /// The sphere is lifted 1 unit above the point. The non-allocating query fills at most the 64
    /// slots of OverlapBuffer. Stake walls are only deactivated when they have no valid network
    /// view. Gates, including the custom gate prefab, are reconfigured into archways rather than
    /// removed.
    /// </summary>
    static void DisableBlockingFenceCollidersAt(Vector3 position, float radius)
    {
        var hits = Physics.OverlapSphereNonAlloc(position + Vector3.up, radius, OverlapBuffer);
        for (var i = 0; i < hits; i++)
        {
            var collider = OverlapBuffer[i];
            if (collider == null) continue;
            var piece = collider.GetComponentInParent<Piece>();
            if (piece == null) continue;
            var name = piece.gameObject.name;
            if (name.StartsWith("stake_wall", System.StringComparison.OrdinalIgnoreCase))
            {
                var view = piece.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) piece.gameObject.SetActive(false);
            }
            else if (name.StartsWith("wood_gate", System.StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith(GuildCampExpansionRules.GatePrefab, System.StringComparison.OrdinalIgnoreCase))
            {
                // Pillar and beam prefabs are looked up for each gate hit, and are null when there
                // is no scene.
                var pillar = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_pole2") : null;
                var beam = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("wood_beam") : null;
                GuildCampGate.ConfigureAsOpenArchway(piece.gameObject, pillar, beam);
            }
        }
    }

    /// <summary>
    /// Does nothing unless this peer owns a valid anchor and is the server, with all world managers
    /// present.
    /// </summary>
    internal static void Ensure(ZNetView anchor)
    {
        if (anchor == null || !anchor.IsValid()) return;
        if (!anchor.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;

        Layout(anchor.transform, out var origin, out var rotation);
        // Runs before the done-flag check, so creator-less gap walls are cleared on every call,
        // even after the upgrade was recorded.
        RemoveOpenedFences(origin, rotation);
        var data = anchor.GetZDO();
        if (data.GetBool(ExpansionKey)) return;

        var scene = ZNetScene.instance;
        // Required prefabs are checked before anything spawns. If any non-optional kind has no
        // prefab, the whole upgrade waits. Missing optional kinds are only skipped later.
        for (var i = 0; i < GuildCampExpansionRules.Count; i++)
        {
            GuildCampExpansionRules.TryGet(i, out var piece);
            if (GuildCampExpansionRules.IsOptional(piece.Kind)) continue;
            if (scene.GetPrefab(GuildCampExpansionRules.PrefabFor(piece.Kind)) == null) return;
        }

        var center = origin + rotation * new Vector3(0f, 0f, GuildCampExpansionRules.CircleZ);
        center.y = Ground(center);
        // The size passed is SanctuaryHalfWidth + 0.5 = 5.5, centred on the grounded circle point.
        // A failure stops before spawning and leaves the flag unset.
        if (!TerrainSettle.TrySettle(center, GuildCampExpansionRules.SanctuaryHalfWidth + 0.5f, false, 4f)) return;

        // Gives each tower one base: the lowest ground under its pieces with Y not above 0. If
        // tower 0's posts read 30.2, 30.6 and 29.9, all its pieces sit on 29.9.
        var towers = new Dictionary<int, float>();
        for (var i = 0; i < GuildCampExpansionRules.Count; i++)
        {
            GuildCampExpansionRules.TryGet(i, out var piece);
            if (piece.Tower < 0 || piece.Y > 0f) continue;
            var ground = Ground(origin + rotation * new Vector3(piece.X, 0f, piece.Z));
            towers[piece.Tower] = towers.TryGetValue(piece.Tower, out var shared) ? Mathf.Min(shared, ground) : ground;
        }

        var circlePrefab = GuildCampExpansionRules.PrefabFor(GuildCampExpansionKind.Circle).GetStableHashCode();
        for (var i = 0; i < GuildCampExpansionRules.Count; i++)
        {
            GuildCampExpansionRules.TryGet(i, out var piece);
            var prefab = scene.GetPrefab(GuildCampExpansionRules.PrefabFor(piece.Kind));
            if (prefab == null) continue;

            var local = origin + rotation * new Vector3(piece.X, 0f, piece.Z);
            // The circle is skipped if its prefab already stands within 4 units horizontally, at
            // any height.
            if (piece.Kind == GuildCampExpansionKind.Circle &&
                HasNearby(local, circlePrefab, 4f)) continue;

            local.y = (piece.Tower >= 0 && towers.TryGetValue(piece.Tower, out var tower) ? tower : Ground(local)) + piece.Y;
            // Other pieces are skipped when the same prefab lies within 0.35 horizontally and 0.75
            // vertically. A row-0 pole and a row-2 pole at the same spot are 2 apart, so both
            // spawn.
            if (piece.Kind == GuildCampExpansionKind.Circle ||
                !HasNearby(local, prefab.name.GetStableHashCode(), 0.35f, local.y, 0.75f)) scene.SpawnObject(local, rotation * Quaternion.Euler(0f, piece.Yaw, 0f), prefab);
        }
        data.Set(ExpansionKey, true);
    }

    private static readonly SimulationDistance Neighbours = new(1, 0, true);
    /// <summary>
    /// Scratch list shared by RemoveOpenedFences and HasNearby. Each of them clears and refills it.
    /// </summary>
    private static readonly List<ZDO> Nearby = new(512);
    private static readonly Collider[] OverlapBuffer = new Collider[64];

    /// <summary>
    /// Deletes saved stake walls that have no creator and lie within 1.4 units horizontally of a
    /// gap point. A wall at local (0, 8) is 1 unit from both gaps, so it is in range. The search
    /// uses the origin's zone.
    /// </summary>
    static void RemoveOpenedFences(Vector3 origin, Quaternion rotation)
    {
        var prefab = GuildCampExpansionRules.PrefabFor(GuildCampExpansionKind.Wall).GetStableHashCode();
        Nearby.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(origin), Neighbours, Nearby);
        for (var i = 0; i < GuildCampExpansionRules.RemovedFences.Length; i++)
        {
            var gap = GuildCampExpansionRules.RemovedFences[i];
            var center = origin + rotation * new Vector3(gap[0], 0f, gap[1]);
            for (var j = 0; j < Nearby.Count; j++)
            {
                var zdo = Nearby[j];
                if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != prefab || zdo.GetLong(ZDOVars.s_creator) != 0L) continue;
                var delta = zdo.GetPosition() - center;
                if (delta.x * delta.x + delta.z * delta.z > 1.4f * 1.4f) continue;

                // Only creator-less walls are removed, so player-built walls at
                // these fixed coordinates are never touched.
                var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
                // A loaded object is destroyed through the scene; otherwise the saved ZDO is
                // removed.
                if (instance != null) ZNetScene.instance.Destroy(instance);
                else ZDOMan.instance.DestroyZDO(zdo);
            }
        }
    }

    /// <summary>
    /// The infinite tolerance always passes the height test, so only horizontal distance counts.
    /// </summary>
    static bool HasNearby(Vector3 position, int prefab, float radius)
        => HasNearby(position, prefab, radius, 0f, float.PositiveInfinity);

    /// <summary>
    /// Returns true on the first ZDO of the prefab inside the radius whose height is within
    /// yTolerance of y. Creator and validity are not checked here.
    /// </summary>
    static bool HasNearby(Vector3 position, int prefab, float radius, float y, float yTolerance)
    {
        Nearby.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), Neighbours, Nearby);
        for (var i = 0; i < Nearby.Count; i++)
        {
            var zdo = Nearby[i];
            if (zdo == null || zdo.GetPrefab() != prefab) continue;
            var delta = zdo.GetPosition() - position;
            if (delta.x * delta.x + delta.z * delta.z > radius * radius) continue;
            if (float.IsPositiveInfinity(yTolerance) ||
                Mathf.Abs(zdo.GetPosition().y - y) <= yTolerance) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the zone system's ground height first, then the world generator's height, and keeps the
    /// input Y if neither is available.
    /// </summary>
    static float Ground(Vector3 position)
    {
        if (ZoneSystem.instance.GetGroundHeight(position, out var height)) return height;
        return WorldGenerator.instance == null ? position.y : WorldGenerator.instance.GetHeight(position.x, position.z);
    }
}
