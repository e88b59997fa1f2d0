/*
 * Registers an invisible, persistent, networked prefab, then places or reuses it on the server at
 * a floor point. The radius, blend and paved flag are stored in the ZDO so TerrainFoundationPatch
 * can rebuild the terrain modifiers wherever the object loads. Place succeeds only when every zone
 * the patch touches is loaded, Restore applies the modifiers, and the terrain meets the floor at
 * nine sample points. The static buffers Nearby and Heightmaps are cleared and refilled on each
 * call.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Foundation.World
{
    internal static class TerrainFoundationService
    {
        private static readonly List<ZDO> Nearby = new List<ZDO>(256);
        private static readonly List<Heightmap> Heightmaps = new List<Heightmap>(9);
        private static readonly SimulationDistance Neighbours =
            new SimulationDistance(1, 0, true);

        internal static void Register()
        {
            // A second call returns at once because the prefab already exists.
            if (PrefabManager.Instance.GetPrefab(
                TerrainFoundationPatch.PrefabName
            ) != null) return;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(
                TerrainFoundationPatch.PrefabName,
                false
            );
            // Renderers, mesh filters and colliders are removed, so the object has no visuals or
            // collision of its own.
            foreach (Renderer renderer in
                prefab.GetComponentsInChildren<Renderer>(true))
                UnityEngine.Object.DestroyImmediate(renderer);
            foreach (MeshFilter mesh in prefab.GetComponentsInChildren<MeshFilter>(true))
                UnityEngine.Object.DestroyImmediate(mesh);
            foreach (Collider collider in
                prefab.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            ZNetView view = prefab.GetComponent<ZNetView>()
                          ?? prefab.AddComponent<ZNetView>();
            view.m_persistent = true;
            view.m_distant = false;
            view.m_type = ZDO.ObjectType.Prioritized;
            prefab.AddComponent<TerrainFoundationPatch>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        internal static bool Place(
            Vector3 floor,
            float radius,
            float blend,
            bool paved
        )
        {
            if (!TerrainFoundationRules.IsValid(
                floor.x,
                floor.y,
                floor.z,
                radius,
                blend
            )
             || ZNet.instance == null
             || !ZNet.instance.IsServer()
             || ZNetScene.instance == null
             || ZDOMan.instance == null
             || ZoneSystem.instance == null)
                return false;
            // Zone range of the square with half-side radius + blend. For example, floor x 30 with
            // reach 10 spans x 20..40. Any unloaded zone in that range makes Place fail.
            Vector2s min = ZoneSystem.GetZone(
                floor - new Vector3(radius + blend, 0f, radius + blend)
            );
            Vector2s max = ZoneSystem.GetZone(
                floor + new Vector3(radius + blend, 0f, radius + blend)
            );
            for (int x = min.x; x <= max.x; x++)
                for (int y = min.y; y <= max.y; y++)
                    if (!ZoneSystem.instance.IsZoneLoaded(new Vector2s(x, y)))
                        return false;
            GameObject template = ZNetScene.instance.GetPrefab(
                TerrainFoundationPatch.PrefabName
            );
            if (template == null) return false;
            // Lists ZDOs in the sectors around the floor's zone.
            Nearby.Clear();
            ZDOMan.instance.FindSectorObjects(
                ZoneSystem.GetZone(floor),
                Neighbours,
                Nearby,
                null
            );
            int hash = TerrainFoundationPatch.PrefabName.GetStableHashCode();
            for (int i = 0; i < Nearby.Count; i++)
            {
                ZDO other = Nearby[i];
                if (other == null || other.GetPrefab() != hash) continue;
                // A match needs a position within 0.1 units (0.01 squared), radius and blend
                // within 0.01, and the same paved flag. Radius 4.005 therefore matches a request
                // for 4.
                if ((other.GetPosition() - floor).sqrMagnitude > 0.01f
                 || Mathf.Abs(other.GetFloat(
                     TerrainFoundationPatch.RadiusKey,
                     0f
                 ) - radius) > 0.01f
                 || Mathf.Abs(other.GetFloat(
                     TerrainFoundationPatch.BlendKey,
                     0f
                 ) - blend) > 0.01f
                 || other.GetBool(
                     TerrainFoundationPatch.PaintKey,
                     false
                 ) != paved) continue;
                // The first match is reused instead of spawning a duplicate. If its instance is
                // not loaded, Place returns false.
                GameObject existing = ZNetScene.instance.FindInstance(other.m_uid);
                return existing != null
                    && existing.GetComponent<TerrainFoundationPatch>().Restore()
                    && HasContact(floor, radius);
            }
            GameObject instance = UnityEngine.Object.Instantiate(
                template,
                floor,
                Quaternion.identity
            );
            ZNetView view = instance.GetComponent<ZNetView>();
            if (!view.IsValid() || !view.IsOwner()) return false;
            ZDO zdo = view.GetZDO();
            // These values must be written before Restore, which reads them from the ZDO.
            zdo.Set(TerrainFoundationPatch.RadiusKey, radius);
            zdo.Set(TerrainFoundationPatch.BlendKey, blend);
            zdo.Set(TerrainFoundationPatch.PaintKey, paved);
            return instance.GetComponent<TerrainFoundationPatch>().Restore()
                && HasContact(floor, radius);
        }

        private static bool HasContact(Vector3 floor, float radius)
        {
            // Samples 0 to 7 lie on a circle of radius × 0.65 at 45° steps starting along +z, and
            // sample 8 is the floor centre. For example, radius 4 gives a circle of 2.6. One
            // failing sample fails the whole check.
            for (int i = 0; i < 9; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                Vector3 point = i == 8
                    ? floor
                    : floor + new Vector3(
                        Mathf.Sin(angle),
                        0f,
                        Mathf.Cos(angle)
                    ) * (radius * 0.65f);
                Heightmap heightmap = Heightmap.FindHeightmap(point);
                if (heightmap == null
                 || !heightmap.GetWorldHeight(
                     point,
                     out float terrain
                 )
                 || !TerrainFoundationRules.HasContact(floor.y, terrain))
                    return false;
            }
            return true;
        }

        internal static void Refresh(Vector3 center, float radius)
        {
            Heightmaps.Clear();
            // Collects the heightmaps within radius of center into the shared list.
            Heightmap.FindHeightmap(center, radius, Heightmaps);
            for (int i = 0; i < Heightmaps.Count; i++)
                Heightmaps[i].Poke(0, false);
            // Pushes pending transform changes to the physics scene after the heightmaps are
            // poked.
            UnityEngine.Physics.SyncTransforms();
            if (ClutterSystem.instance != null)
                ClutterSystem.instance.ResetGrass(center, radius);
            // Clearing again leaves the static list holding no heightmap references between calls.
            Heightmaps.Clear();
        }
    }
}
