/*
 * Applies one-time corrections to camps settled earlier, on the owning server peer and in the
 * expansion's layout frame. Ensure first places the circle prefab once, under its own flag. Until
 * its done flag is set, it then levels ground along the centre line and around the circle and
 * deletes old paving. It also respawns ladders with the rule yaw and adds a flag and two tents
 * where none stand. Apart from the portal check, every lookup goes through FindGuildPiece, which
 * only sees creator-less pieces.
 */
using System.Collections.Generic;
using PRIRONOR.Guild.Outposts;
using UnityEngine;

namespace PRIRONOR.Guild.World;

/// <summary>Additive first-owner upgrades for camps settled before the refresh</summary>
internal static class GuildCampFixes
{
    /// <summary>
    /// Set only after every step succeeds. A failed ground preparation returns early, so the fixes
    /// run again later.
    /// </summary>
    const string DoneKey = "mt_guild_camp_fixes_v1";
    /// <summary>
    /// Kept separate from DoneKey, so the portal is handled independently of the other fixes.
    /// </summary>
    const string PortalKey = "mt_guild_camp_portal_v1";
    public const float FlagX = -3.2f;
    public const float FlagZ = 7f;

    public static void Ensure(ZNetView anchor)
    {
        if (anchor == null || !anchor.IsValid()) return;
        if (!anchor.IsOwner() || ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) return;
        var data = anchor.GetZDO();
        var scene = ZNetScene.instance;
        EnsurePortal(anchor, data, scene);
        if (data.GetBool(DoneKey)) return;

        var ladder = scene.GetPrefab(GuildCampExpansionRules.PrefabFor(GuildCampExpansionKind.Ladder));
        var flag = scene.GetPrefab("MT_Guild_Camp_Flag_v2");
        var tent = scene.GetPrefab(GuildCampLocationRegistrar.PrefabFor(GuildCampPieceKind.Tent));
        GuildCampExpansion.Layout(anchor.transform, out var origin, out var rotation);

        // Level the ground along the camp's centre line and around the circle first.
        for (var z = -8f; z <= 13f; z += 3f)
            if (!GuildOutpostGround.Prepare(At(origin, rotation, 0f, z), 2.6f))
                return;
        // The loop above prepares z = -8, -5, -2, 1, 4, 7, 10 and 13 at radius 2.6. This wider 4.5
        // pass covers the circle at z 12.
        if (!GuildOutpostGround.Prepare(At(origin, rotation, 0f, 12f), 4.5f))
            return;

        // Remove the old paving blocks along the centre line.
        var stonePrefab = GuildCampExpansionRules.PrefabFor(GuildCampExpansionKind.Paving).GetStableHashCode();
        // Removes up to eight creator-less stones within 0.6 of each old block centre.
        for (var i = 0; i < GuildCampExpansionRules.LegacyPavingZ.Length; i++)
            RemoveGuildPieces(At(origin, rotation, 0f, GuildCampExpansionRules.LegacyPavingZ[i]), stonePrefab, 0.6f);

        // A raised step (Y 2) picks the highest creator-less ladder in range, and a ground step (Y
        // 0) picks the lowest. The ladder is destroyed and respawned at its own saved position
        // with the rule's yaw, so it turns without moving.
        if (ladder != null)
        {
            var hash = ladder.name.GetStableHashCode();
            for (var i = 0; i < GuildCampExpansionRules.Count; i++)
            {
                GuildCampExpansionRules.TryGet(i, out var piece);
                if (piece.Kind != GuildCampExpansionKind.Ladder) continue;
                var zdo = FindGuildPiece(At(origin, rotation, piece.X, piece.Z), hash, 0.6f, piece.Y);
                if (zdo == null) continue;
                var pos = zdo.GetPosition();
                DestroyZdo(zdo);
                scene.SpawnObject(pos, rotation * Quaternion.Euler(0f, piece.Yaw, 0f), ladder);
            }
        }

        // The flag goes at local (FlagX, 7) facing 180.
        if (flag != null)
            SpawnOnGround(scene, flag, origin, rotation, FlagX, 7f, 180f);
        if (tent != null)
            for (var i = 0; i < Tents.Length; i++)
                SpawnOnGround(scene, tent, origin, rotation, Tents[i][0], Tents[i][1], Tents[i][2]);

        data.Set(DoneKey, true);
    }

    /// <summary>
    /// Local x, z and yaw for each tent. Both are at x -8.6, 3 units apart along z.
    /// </summary>
    static readonly float[][] Tents =
    {
        new[] {-8.6f, 5.6f, 90f},
        new[] {-8.6f, 2.6f, 90f}
    };
    static readonly SimulationDistance Neighbours = new(1, 0, true);
    /// <summary>
    /// Scratch list refilled by EnsurePortal and by each FindGuildPiece call.
    /// </summary>
    static readonly System.Collections.Generic.List<ZDO> Nearby = new(512);

    /// <summary>
    /// Any circle prefab within 4 units horizontally, of any creator or height, counts as present
    /// and just records the flag. Otherwise the portal spawns at local (0, 12). It is set on the
    /// ground when the zone system reports a height, and otherwise keeps the layout height.
    /// </summary>
    static void EnsurePortal(ZNetView anchor, ZDO data, ZNetScene scene)
    {
        if (data.GetBool(PortalKey)) return;
        var portal = scene.GetPrefab(GuildCampExpansionRules.PrefabFor(GuildCampExpansionKind.Circle));
        if (portal == null) return;
        GuildCampExpansion.Layout(anchor.transform, out var origin, out var rotation);
        var position = At(origin, rotation, 0f, 12f);
        var hash = portal.name.GetStableHashCode();
        Nearby.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), Neighbours, Nearby);
        for (var i = 0; i < Nearby.Count; i++)
        {
            var zdo = Nearby[i];
            if (zdo == null || zdo.GetPrefab() != hash) continue;
            var delta = zdo.GetPosition() - position;
            if (delta.x * delta.x + delta.z * delta.z <= 4f * 4f) { data.Set(PortalKey, true); return; }
        }

        if (ZoneSystem.instance.GetGroundHeight(position, out var height)) position.y = height;
        scene.SpawnObject(position, rotation * Quaternion.Euler(0f, 180f, 0f), portal);
        data.Set(PortalKey, true);
    }

    static Vector3 At(Vector3 origin, Quaternion rotation, float x, float z)
        => origin + rotation * new Vector3(x, 0f, z);

    /// <summary>
    /// Does nothing when a creator-less piece of the same prefab is within 0.8 units, so repeated
    /// runs do not duplicate it.
    /// </summary>
    static void SpawnOnGround(ZNetScene scene, GameObject prefab, Vector3 origin, Quaternion rotation, float x, float z, float yaw)
    {
        var position = At(origin, rotation, x, z);
        if (FindGuildPiece(position, prefab.name.GetStableHashCode(), 0.8f, -1f) != null) return;
        if (ZoneSystem.instance.GetGroundHeight(position, out var height)) position.y = height;
        scene.SpawnObject(position, rotation * Quaternion.Euler(0f, yaw, 0f), prefab);
    }

    /// <summary>
    /// The guard caps removals at eight per call. Each pass re-queries because FindGuildPiece
    /// refills the shared list.
    /// </summary>
    static void RemoveGuildPieces(Vector3 position, int prefab, float radius)
    {
        int guard = 8;
        while (guard-- > 0 && FindGuildPiece(position, prefab, radius, -1f) is ZDO zdo)
            DestroyZdo(zdo);
    }

    /// <summary>
    /// A negative storey returns the first creator-less match in the radius. A positive storey
    /// keeps the highest match and zero keeps the lowest. For example, ladders at 31 and 33 give 33
    /// for storey 2 and 31 for storey 0.
    /// </summary>
    static ZDO FindGuildPiece(Vector3 position, int prefab, float radius, float storey)
    {
        Nearby.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), Neighbours, Nearby);
        ZDO best = null;
        var bestY = 0f;
        for (var i = 0; i < Nearby.Count; i++)
        {
            var zdo = Nearby[i];
            if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != prefab ||
                zdo.GetLong(ZDOVars.s_creator) != 0L) continue;
            var delta = zdo.GetPosition() - position;
            if (delta.x * delta.x + delta.z * delta.z > radius * radius) continue;
            if (storey < 0f) return zdo;
            var y = zdo.GetPosition().y;
            if (best != null && (storey > 0f ? y <= bestY : y >= bestY)) continue;
            best = zdo; bestY = y;
        }
        return best;
    }

    /// <summary>
    /// A loaded object is removed through the scene; an unloaded one by deleting its ZDO.
    /// </summary>
    static void DestroyZdo(ZDO zdo)
    {
        var instance = ZNetScene.instance.FindInstance(zdo.m_uid);
        if (instance != null) ZNetScene.instance.Destroy(instance);
        else ZDOMan.instance.DestroyZDO(zdo);
    }
}
