/*
 * Places circle ruins through the world construction service and implements ITempleBuilder. A
 * blueprint catalog is registered from the assembly under "CircleBlueprints/" and from a folder
 * under the BepInEx config path. TryBuild picks a blueprint by a deterministic index, filters and
 * adjusts its pieces, prepares the plan, levels the terrain and queues the placement. While a
 * placement is queued its cell key sits in a pending set, and the queue callback sets the global
 * key on success. Dispose makes the builder unavailable and releases the catalog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.World;
using PRIRONOR.Teleport.Public;
using UnityEngine;

namespace PRIRONOR.Teleport.World;

internal sealed class CircleTemplePlacement : ITempleBuilder, IDisposable
{
    private const string CatalogId = "mt.teleport.circles";
    private readonly IWorldConstructionService _construction;
    private readonly IDisposable _catalog;
    /// <summary>
    /// Global keys of placements that are queued but whose callback has not yet run.
    /// </summary>
    private readonly HashSet<string> _pending = new HashSet<string>();
    private bool _disposed;

    internal CircleTemplePlacement(IWorldConstructionService construction)
    {
        _construction = construction;
        _catalog = construction.RegisterCatalog(new ConstructionCatalog(
            CatalogId, typeof(CircleTemplePlacement).Assembly, "CircleBlueprints/",
            Path.Combine(Paths.ConfigPath, "PRIRONOR", "planos", "circulos"), null));
    }
    internal bool IsAvailable => !_disposed && _construction.IsAvailable;

    /// <summary>
    /// Returns true when the cell is already finished or pending, so callers treat it as handled
    /// without queuing twice.
    /// </summary>
    public bool TryBuild(Vector3 center, Quaternion rotation, long worldId, int cellX, int cellZ, bool isGuild)
    {
        if (_disposed || ZNet.instance == null || !ZNet.instance.IsServer() || !_construction.IsAvailable)
        {
            return false;
        }
        string key = global::PRIRONOR.Teleport.Rules.CircleWorldRules.GlobalKey(cellX, cellZ);
        if (ZoneSystem.instance.GetGlobalKey(key) || _pending.Contains(key))
        {
            return true;
        }
        IReadOnlyList<BlueprintDescriptor> all = _construction.GetBlueprints(CatalogId);
        List<BlueprintDescriptor> kind = new List<BlueprintDescriptor>();
        bool bossCell = global::PRIRONOR.Teleport.Rules.CircleWorldRules.IsBossCell(cellX, cellZ);
        for (int i = 0; i < all.Count; i++)
        {
            string candidateId = all[i].Id;
            bool tower = candidateId.IndexOf("torre", StringComparison.OrdinalIgnoreCase) >= 0;
            // Precedence reads as bossCell ? tower : (!tower && (hasTemplo == isGuild)). Boss
            // cells take "torre" blueprints. Other cells take non-"torre" blueprints that contain
            // "templo" exactly when isGuild is true.
            if (bossCell ? tower : !tower && candidateId.IndexOf("templo", StringComparison.OrdinalIgnoreCase) >= 0 == isGuild)
            {
                kind.Add(all[i]);
            }
        }
        // If no blueprint matches its kind, the whole catalog is used instead.
        if (kind.Count == 0)
        {
            for (int i = 0; i < all.Count; i++)
            {
                kind.Add(all[i]);
            }
        }
        int index = global::PRIRONOR.Teleport.Rules.CircleWorldRules.Ruin(worldId, cellX, cellZ, kind.Count);
        BlueprintDefinition blueprint;
        string error;
        // A negative index from Ruin aborts the build.
        if (index < 0 || !_construction.TryLoadBlueprint(CatalogId, kind[index].Id, out blueprint, out error))
        {
            return false;
        }
        List<BlueprintPiece> pieces = new List<BlueprintPiece>(blueprint.Pieces.Count);
        bool hasPortalPiece = false;
        for (int i = 0; i < blueprint.Pieces.Count; i++)
        {
            BlueprintPiece piece = blueprint.Pieces[i];
            if (IsInvalidOrEntranceBlockingPiece(piece))
            {
                continue;
            }
            if (piece.PrefabId == "MT_PortalGremio" || piece.PrefabId == "MT_CirculoAntiguo")
            {
                piece.PrefabId = "MT_CirculoAntiguo";
                hasPortalPiece = true;
            }
            else if (!isGuild && global::PRIRONOR.Teleport.Rules.CircleWorldRules.RemoveStone(worldId, cellX, cellZ, i, piece.Py))
            {
                continue;
            }
            pieces.Add(piece);
        }
        // Without a portal piece the ruin would have no circle, so it is not built.
        if (!hasPortalPiece)
        {
            return false;
        }
        RaiseCircleAboveFloor(pieces);
        BlueprintDefinition placementBlueprint = new BlueprintDefinition(blueprint.Id, blueprint.Name, pieces);
        ConstructionPlacementOptions options = new ConstructionPlacementOptions
        {
            OperationId = key,
            CreatorId = 0L,
            AutoFoundation = true,
            CanContinue = () => !_disposed && ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetWorldUID() == worldId
        };
        ConstructionPlan plan;
        // Preparation runs before terrain leveling, so terrain is not changed for a plan that
        // cannot be placed.
        if (!_construction.TryPreparePlacement(placementBlueprint, center, rotation.eulerAngles.y, options, out plan, out error))
        {
            return false;
        }
        float radius = BlueprintRules.Radius(pieces);
        // Flattens just past the kept pieces' radius and smooths 6 units beyond it, with no
        // paving.
        if (!CircleTerrainSites.Level(center, radius + 0.5f, radius + 6f, 0f))
        {
            return false;
        }
        _pending.Add(key);
        bool queued = _construction.TryQueuePlacement(placementBlueprint, center, rotation.eulerAngles.y, options,
            result =>
            {
                _pending.Remove(key);
                // The world UID is checked again so a result arriving after a world change sets no
                // key.
                if (result.Success && !_disposed && ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.GetWorldUID() == worldId)
                {
                    ZoneSystem.instance.SetGlobalKey(key);
                    if (!isGuild)
                    {
                        Haunt(center, rotation, radius);
                    }
                }
            }, out error);
        // If queuing fails no callback follows, so the pending key is dropped here.
        if (!queued)
        {
            _pending.Remove(key);
        }
        return queued;
    }

    /// <summary>
    /// Lifts the circle to 0.02 above the highest collider top among floor pieces within 0.6 height
    /// and 3.5 units horizontally. For example, a circle at Py 0 with a floor at Py 0.1 whose
    /// collider top is 0.25 ends at 0.37.
    /// </summary>
    private static void RaiseCircleAboveFloor(List<BlueprintPiece> pieces)
    {
        int circleIndex = pieces.FindIndex(p => p.PrefabId == "MT_CirculoAntiguo");
        if (circleIndex < 0 || ZNetScene.instance == null)
        {
            return;
        }
        BlueprintPiece circle = pieces[circleIndex];
        float floorTop = circle.Py;
        for (int i = 0; i < pieces.Count; i++)
        {
            BlueprintPiece candidate = pieces[i];
            if (i == circleIndex || !BlueprintRules.IsFloorPrefab(candidate.PrefabId) || Mathf.Abs(candidate.Py - circle.Py) > 0.6f)
            {
                continue;
            }
            float dx = candidate.Px - circle.Px;
            float dz = candidate.Pz - circle.Pz;
            if (dx * dx + dz * dz > 3.5f * 3.5f)
            {
                continue;
            }
            floorTop = Mathf.Max(floorTop, candidate.Py + ColliderTop(ZNetScene.instance.GetPrefab(candidate.PrefabId)));
        }
        circle.Py = floorTop + 0.02f;
        pieces[circleIndex] = circle;
    }

    /// <summary>
    /// Returns the highest top of the prefab's non-trigger box colliders in prefab-local space.
    /// Tops below zero are ignored because the result starts at 0, and a null prefab gives 0.
    /// </summary>
    private static float ColliderTop(GameObject prefab)
    {
        float top = 0f;
        if (prefab == null)
        {
            return top;
        }
        foreach (BoxCollider box in prefab.GetComponentsInChildren<BoxCollider>(true))
        {
            if (box.isTrigger)
            {
                continue;
            }
            Matrix4x4 local = prefab.transform.worldToLocalMatrix * box.transform.localToWorldMatrix;
            top = Mathf.Max(top, local.MultiplyPoint3x4(box.center + Vector3.up * box.size.y * 0.5f).y);
        }
        return top;
    }

    /// <summary>
    /// Drops "Pukeberries" pieces, anything above 8.5 units, and low stone_wall pieces in the
    /// blueprint-local box x -0.8..1.7, z 2.5..3.5.
    /// </summary>
    private static bool IsInvalidOrEntranceBlockingPiece(BlueprintPiece piece)
    {
        if (string.Equals(piece.PrefabId, "Pukeberries", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (piece.Py > 8.5f)
        {
            return true;
        }
        return piece.PrefabId.StartsWith("stone_wall", StringComparison.Ordinal)
            && piece.Py < 1.5f && piece.Pz > 2.5f && piece.Pz < 3.5f && piece.Px > -0.8f && piece.Px < 1.7f;
    }

    private static readonly string[] Haunts = { "BonePileSpawner", "BonePileSpawner" };

    /// <summary>
    /// Spawns the listed prefabs 2.5 units beyond the ruin radius at 60° and 240° relative to the
    /// ruin yaw. Each is snapped to ground height when that is known.
    /// </summary>
    private static void Haunt(Vector3 center, Quaternion rotation, float radius)
    {
        if (ZNetScene.instance == null)
        {
            return;
        }
        for (int i = 0; i < Haunts.Length; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(Haunts[i]);
            if (prefab == null)
            {
                continue;
            }
            float angle = 60f + i * 180f;
            Vector3 point = center + rotation * (Quaternion.Euler(0f, angle, 0f) * Vector3.forward * (radius + 2.5f));
            float ground;
            if (ZoneSystem.instance.GetGroundHeight(point, out ground))
            {
                point.y = ground;
            }
            ZNetScene.instance.SpawnObject(point, Quaternion.Euler(0f, angle, 0f), prefab);
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _pending.Clear();
        _catalog.Dispose();
    }
}
