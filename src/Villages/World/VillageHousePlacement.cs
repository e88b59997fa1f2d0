/*
 * Loads two blueprints from embedded resources lazily, once, and places three houses around a
 * village site: farmer and woodcutter on either side, and an inn that reuses the farmer's pieces.
 * Each house offset and yaw is turned by the village rotation. TrySeat then lowers the house so
 * its detected ground floor meets the terrain and asks TerrainSettle to settle a circle over its
 * footprint; the house's pieces spawn only if that succeeds. PrepareGround runs the same seating
 * for all three houses without spawning and reports whether all of them settled.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PRIRONOR.Foundation.Public.Construction;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    // Places the farmer's and the woodcutter's houses, and an inn built from the farmer's blueprint,
    // around the village camp. Blueprints are embedded resources with camp-local transforms; each house
    // is seated on the ground and the terrain under it settled before its pieces spawn. Doors are skipped.
    internal static class VillageHousePlacement
    {
        public const float FarmerHouseYaw = 180f;
        public const float WoodcutterHouseYaw = 0f;
        public const float InnHouseYaw = 270f;
        /// <summary>
        /// Camp-local offsets: the side houses mirror each other across x, and the inn sits 16 m
        /// along z. Example: at village yaw 90, (14, 0, 4) becomes (4, 0, -14).
        /// </summary>
        public static readonly Vector3 FarmerHouseOffset = new Vector3(14f, 0f, 4f);
        public static readonly Vector3 WoodcutterHouseOffset = new Vector3(-14f, 0f, 4f);
        public static readonly Vector3 InnHouseOffset = new Vector3(0f, 0f, 16f);

        private static List<BlueprintPiece> _farmerHousePieces;
        private static List<BlueprintPiece> _woodcutterHousePieces;
        /// <summary>
        /// Set before loading, so a missing or unreadable resource is not retried.
        /// </summary>
        private static bool _loaded;

        public static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            Assembly assembly = typeof(VillageHousePlacement).Assembly;
            _farmerHousePieces = LoadBlueprint(assembly, "VillageBlueprints/aldea_casa_granjero.blueprint");
            _woodcutterHousePieces = LoadBlueprint(assembly, "VillageBlueprints/aldea_casa_lenador.blueprint");
        }

        private static List<BlueprintPiece> LoadBlueprint(Assembly assembly, string resourceName)
        {
            using (Stream stream = ModuleResources.Open(assembly, resourceName))
            {
                if (stream == null)
                {
                    // An absent resource yields an empty list, which PlaceHouses skips and TrySeat
                    // treats as seated.
                    return new List<BlueprintPiece>(0);
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    return BlueprintRules.ParseBlueprint(reader.ReadToEnd());
                }
            }
        }

        public static void PlaceHouses(Vector3 site, Quaternion villageRotation, ZNetScene scene, WorldGenerator world)
        {
            EnsureLoaded();
            if (scene == null)
            {
                return;
            }

            // Houses are handled independently: one whose blueprint is empty or whose ground fails
            // to settle is skipped, while the others are still placed.
            if (_farmerHousePieces != null && _farmerHousePieces.Count > 0)
            {
                Vector3 farmerOrigin = site + (villageRotation * FarmerHouseOffset);
                Quaternion farmerRotation = villageRotation * Quaternion.Euler(0f, FarmerHouseYaw, 0f);
                SpawnBlueprint(_farmerHousePieces, farmerOrigin, farmerRotation, scene, world);
            }

            if (_woodcutterHousePieces != null && _woodcutterHousePieces.Count > 0)
            {
                Vector3 woodcutterOrigin = site + (villageRotation * WoodcutterHouseOffset);
                Quaternion woodcutterRotation = villageRotation * Quaternion.Euler(0f, WoodcutterHouseYaw, 0f);
                SpawnBlueprint(_woodcutterHousePieces, woodcutterOrigin, woodcutterRotation, scene, world);
            }

            // The inn reuses the farmer's blueprint.
            if (_farmerHousePieces != null && _farmerHousePieces.Count > 0)
            {
                Vector3 innOrigin = site + (villageRotation * InnHouseOffset);
                Quaternion innRotation = villageRotation * Quaternion.Euler(0f, InnHouseYaw, 0f);
                SpawnBlueprint(_farmerHousePieces, innOrigin, innRotation, scene, world);
            }
        }

        private static void SpawnBlueprint(List<BlueprintPiece> pieces, Vector3 origin, Quaternion baseRotation, ZNetScene scene, WorldGenerator world)
        {
            // origin is passed by ref, so pieces are placed from the seated height; if settling
            // fails, no piece of this house spawns.
            if (!TrySeat(pieces, ref origin, baseRotation, world))
            {
                return;
            }

            foreach (BlueprintPiece piece in pieces)
            {
                if (string.IsNullOrEmpty(piece.PrefabId))
                {
                    continue;
                }

                GameObject prefab = scene.GetPrefab(piece.PrefabId);
                // Pieces with no id, an unknown prefab or a Door component are skipped; the rest
                // still spawn.
                if (prefab == null || prefab.GetComponent<Door>() != null)
                {
                    continue;
                }

                Vector3 localPosition = new Vector3(piece.Px, piece.Py, piece.Pz);
                Quaternion localRotation = new Quaternion(piece.Rx, piece.Ry, piece.Rz, piece.Rw);
                // Each piece's blueprint position and rotation are turned by the house rotation
                // and offset from the seated origin.
                scene.SpawnObject(origin + (baseRotation * localPosition), baseRotation * localRotation, prefab);
            }
        }

        internal static bool PrepareGround(Vector3 site, Quaternion rotation, WorldGenerator world)
        {
            EnsureLoaded();
            Vector3 farmerOrigin = site + (rotation * FarmerHouseOffset);
            Vector3 woodcutterOrigin = site + (rotation * WoodcutterHouseOffset);
            Vector3 innOrigin = site + (rotation * InnHouseOffset);
            // && stops at the first failure, so later houses are then left unsettled; the seated
            // origins are discarded, and PlaceHouses seats each house again when spawning.
            return TrySeat(_farmerHousePieces, ref farmerOrigin, rotation * Quaternion.Euler(0f, FarmerHouseYaw, 0f), world)
                && TrySeat(_woodcutterHousePieces, ref woodcutterOrigin, rotation * Quaternion.Euler(0f, WoodcutterHouseYaw, 0f), world)
                && TrySeat(_farmerHousePieces, ref innOrigin, rotation * Quaternion.Euler(0f, InnHouseYaw, 0f), world);
        }

        // Lowers the blueprint's ground floor onto the terrain and settles the ground under its footprint.
        private static bool TrySeat(List<BlueprintPiece> pieces, ref Vector3 origin, Quaternion baseRotation, WorldGenerator world)
        {
            if (pieces == null || pieces.Count == 0)
            {
                return true;
            }

            // Ground is sampled at the house origin only, not across the footprint.
            float ground = GetGroundHeight(origin, world);
            float floorY = BlueprintRules.DetectGroundFloorY(pieces);
            // Example: ground at 30 and a detected floor at 0.5 give origin y 29.5, so floor
            // pieces land at 30; the base rotations passed here are yaw-only, so local y is not
            // tilted.
            origin.y = ground - floorY;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;
            // Bounds use piece positions only, not piece sizes.
            foreach (BlueprintPiece piece in pieces)
            {
                minX = Mathf.Min(minX, piece.Px);
                maxX = Mathf.Max(maxX, piece.Px);
                minZ = Mathf.Min(minZ, piece.Pz);
                maxZ = Mathf.Max(maxZ, piece.Pz);
            }

            Vector3 center = origin + (baseRotation * new Vector3((minX + maxX) * 0.5f, floorY, (minZ + maxZ) * 0.5f));
            float halfX = (maxX - minX) * 0.5f;
            float halfZ = (maxZ - minZ) * 0.5f;
            // The radius is the bounding box's half-diagonal plus 0.75 m. Example: x from -3 to 5
            // and z from -2 to 4 give halves 4 and 3, so the radius is 5.75 around local (1,
            // floorY, 1).
            return TerrainSettle.TrySettle(center, Mathf.Sqrt((halfX * halfX) + (halfZ * halfZ)) + 0.75f, false, 4f);
        }

        private static float GetGroundHeight(Vector3 position, WorldGenerator world)
        {
            // Falls back from the zone system to the world generator's height, and last of all to
            // the position's own y.
            float height;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out height))
            {
                return height;
            }

            if (world != null)
            {
                return world.GetHeight(position.x, position.z);
            }

            return position.y;
        }
    }
}
