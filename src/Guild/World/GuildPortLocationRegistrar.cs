/*
 * Builds the guild port as a custom world location. It asks GuildPortRules for the piece layout,
 * instantiates each available prefab under a location container, and adds a terrain modifier that
 * levels and paints the square. It then hands the container to the zone manager with placement
 * rules. Pieces whose prefab cannot be found are skipped without a log entry, so this has to run
 * after the vanilla and guild prefabs are registered.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Guild.World
{
    internal static class GuildPortLocationRegistrar
    {
        internal const string LocationName = "MT_PuertoGremio";
        private const int Quantity = 14;

        internal static void Register(ManualLogSource logger)
        {
            // When the Jotunn managers are not available, nothing is registered and nothing is
            // logged.
            if (ZoneManager.Instance == null || PrefabManager.Instance == null) return;
            var root = ZoneManager.Instance.CreateLocationContainer(LocationName);
            if (root == null) return;
            // The board, mailbox and banner are passed in by prefab name; every other piece in the
            // layout is named inside GuildPortRules.
            var layout = GuildPortRules.Layout("MT_Guild_Mission_Board_v2", "MT_BuzonGremio",
                "MT_Guild_Camp_Banner_v2");
            int count = 0;
            float radius = 0.0f;
            // count tracks the pieces actually placed, and radius tracks the largest horizontal
            // distance of any placed piece from the container origin. With every prefab present,
            // the dock-end torches at (±1.6, 18) win at about 18.07, which gives an ExteriorRadius
            // near 20.07. If no prefab is found, radius stays 0 and ExteriorRadius is 2.
            for (int i = 0; i < layout.Count; i++)
            {
                var definition = layout[i];
                var prefab = PrefabManager.Instance.GetPrefab(definition.Prefab);
                if (prefab == null) continue;
                var piece = Object.Instantiate(prefab, root.transform);
                piece.transform.localPosition = new Vector3(definition.X, definition.Y,
                    definition.Z);
                piece.transform.localRotation = Quaternion.Euler(0.0f, definition.Yaw, 0.0f);
                // Only the square pieces carry Ground, so the dock planks and poles keep their
                // fixed local height while square pieces get a SnapToGround, unless the prefab
                // already has one.
                if (definition.Ground && piece.GetComponent<SnapToGround>() == null) piece.AddComponent<SnapToGround>();
                radius = Mathf.Max(radius, new Vector2(definition.X, definition.Z).magnitude);
                count++;
            }
            // The modifier is centred on the square at z = -7. It levels and dirt-paints a radius
            // of 8 and smooths out to a radius of 11.
            var roadObject = new GameObject("PortSquareTerrain");
            roadObject.transform.SetParent(root.transform, false);
            roadObject.transform.localPosition = new Vector3(0.0f, 0.0f,
                GuildPortRules.SquareZ);
            var terrain = roadObject.AddComponent<TerrainModifier>();
            terrain.m_level = true;
            terrain.m_levelRadius = GuildPortRules.SquareRadius;
            terrain.m_smooth = true;
            terrain.m_smoothRadius = GuildPortRules.SquareRadius + 3.0f;
            terrain.m_smoothPower = 1.8f;
            terrain.m_paintCleared = true;
            terrain.m_paintType = TerrainModifier.PaintType.Dirt;
            terrain.m_paintRadius = GuildPortRules.SquareRadius;
            terrain.m_paintStrength = 0.8f;
            terrain.m_playerModifiction = false;
            // Asks for 14 ports in Meadows, Black Forest or Plains, at least 1500 units apart, in
            // a narrow altitude band, with at most 6 units of terrain delta, on cleared ground
            // outside forest. Rotation follows the slope instead of being random.
            var config = new LocationConfig
            {
                Biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains,
                BiomeArea = Heightmap.BiomeArea.Everything,
                Quantity = Quantity,
                ExteriorRadius = radius + 2.0f,
                ClearArea = true,
                RandomRotation = false,
                SlopeRotation = true,
                MinAltitude = 1.0f,
                MaxAltitude = 2.5f,
                MaxTerrainDelta = 6.0f,
                MinDistanceFromSimilar = 1500.0f,
                InForest = false
            };
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            logger?.LogInfo($"Registered Guild port location ({count} pieces, {Quantity}).");
        }
    }
}
