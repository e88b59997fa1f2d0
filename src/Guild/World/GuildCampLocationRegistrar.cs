/*
 * Builds the guild camp as a world location. A container gets one instance per layout placement,
 * each rotated, given SnapToGround and, for footprinted kinds, a terrain foundation. The container
 * is then handed to Jotunn's ZoneManager with its spawn rules. The mission board is a required
 * piece whose prefab comes from GuildMissionBoardPrefabRegistrar, so that registrar must succeed
 * first. A missing required prefab aborts the whole registration and destroys the partly filled
 * container.
 */
using System;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Guild.World
{
    internal static class GuildCampLocationRegistrar
    {
        internal const string LocationName = "MT_Guild_Camp_v2";
        private const string FencePrefab = "stake_wall";
        private const string TorchPrefab = "piece_groundtorch_wood";
        private const string GatePrefab = "MT_Guild_Camp_Gate_v2";
        private const string BannerPrefab = "MT_Guild_Camp_Banner_v2";
        private const string MissionBoardPrefab = "MT_Guild_Mission_Board_v2";
        private const string FirePitPrefab = "fire_pit";
        private const string BenchPrefab = "piece_bench01";

        internal static bool Register(ManualLogSource logger)
        {
            // Returns false before creating anything when either Jotunn manager is missing.
            if (ZoneManager.Instance == null || PrefabManager.Instance == null)
            {
                logger.LogWarning("Guild camp location registration skipped: Jotunn managers are not ready.");
                return false;
            }
            var location = ZoneManager.Instance.CreateLocationContainer(LocationName);
            if (location == null)
            {
                logger.LogWarning("Guild camp location registration failed: no location container was created.");
                return false;
            }

            // TryGetPlacement cannot fail for an index below Count, so its continue is only a
            // guard.
            for (var index = 0; index < GuildCampLayoutRules.Count; index++)
            {
                if (!GuildCampLayoutRules.TryGetPlacement(index, out var placement))
                    continue;
                // Fence placements flagged by GuildCampExpansion.IsRemovedNorthFence are not
                // instantiated.
                if (GuildCampExpansion.IsRemovedNorthFence(placement))
                    continue;
                var prefabName = PrefabFor(placement.Kind);
                var prefab = PrefabManager.Instance.GetPrefab(prefabName);
                // Bank, scroll stall, tent, chest and weapon rack may be absent; the camp is then
                // built without them.
                if (prefab == null && IsOptional(placement.Kind))
                    continue;
                // Any other kind without a prefab ends registration: the container is destroyed
                // and nothing is added to ZoneManager.
                if (prefab == null)
                {
                    UnityEngine.Object.Destroy(location);
                    logger.LogWarning("Guild camp location registration failed: vanilla prefab '" + prefabName + "' is unavailable.");
                    return false;
                }
                var instance = UnityEngine.Object.Instantiate(prefab, location.transform);
                // Pieces sit at local height 0; a SnapToGround component is added when the prefab
                // has none.
                instance.transform.localPosition = new Vector3(placement.X, 0f, placement.Z);
                instance.transform.localRotation = Quaternion.Euler(0f, placement.Yaw, 0f);
                if (instance.GetComponent<SnapToGround>() == null)
                    instance.AddComponent<SnapToGround>();
                // Only the stalls, bank, fire pit and tent have a radius above 0. Each gets a
                // separate GuildFootprintEarth object at the same local spot, passed to
                // TerrainSettle with that radius.
                var foundationRadius = GuildCampPlacementRules.FootprintRadius(placement.Kind);
                if (foundationRadius > 0f)
                {
                    var earth = new GameObject("GuildFootprintEarth");
                    earth.transform.SetParent(location.transform, false);
                    earth.transform.localPosition = instance.transform.localPosition;
                    TerrainSettle.AddLocationFoundation(earth.transform, foundationRadius, 4f);
                }
            }

            // Allows up to 40 camps across the listed biomes, at least 700 m apart, on ground with
            // a terrain delta of at most 2. RandomRotation turns the whole container, and every
            // piece's local X, Z and Yaw turn with it.
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(
                location,
                false,
                new LocationConfig
                {
                    Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.Mountain | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands,
                    BiomeArea = Heightmap.BiomeArea.Median,
                    Quantity = 40,
                    Priotized = true,
                    ExteriorRadius = 14f,
                    ClearArea = true,
                    RandomRotation = true,
                    MinAltitude = 1f,
                    MaxAltitude = 1000f,
                    MaxTerrainDelta = 2f,
                    MinDistanceFromSimilar = 700f,
                    InForest = false
                }));
            logger.LogInfo("Registered Guild camp location with log palisade, open timber archway, torches, banner, fire pit, and benches.");
            return true;
        }

        /// <summary>
        /// Optional kinds are skipped when their prefab is missing; every other kind is required.
        /// </summary>
        internal static bool IsOptional(GuildCampPieceKind kind)
        {
            return kind == GuildCampPieceKind.Bank || kind == GuildCampPieceKind.ScrollStall || kind == GuildCampPieceKind.Tent || kind == GuildCampPieceKind.Chest || kind == GuildCampPieceKind.WeaponRack;
        }

        /// <summary>
        /// The Gate and MissionBoard names must equal the PrefabName constants of their registrars,
        /// or the lookup finds no prefab.
        /// </summary>
        internal static string PrefabFor(GuildCampPieceKind kind)
        {
            switch (kind)
            {
                case GuildCampPieceKind.Fence: return FencePrefab;
                case GuildCampPieceKind.Gate: return GatePrefab;
                case GuildCampPieceKind.Banner: return BannerPrefab;
                case GuildCampPieceKind.MissionBoard: return MissionBoardPrefab;
                case GuildCampPieceKind.FirePit: return FirePitPrefab;
                case GuildCampPieceKind.Bench: return BenchPrefab;
                case GuildCampPieceKind.Torch: return TorchPrefab;
                case GuildCampPieceKind.MaterialStall: return "MT_PuestoMercadoGremio";
                case GuildCampPieceKind.ArmoryStall: return "MT_TiendaArmasGremio";
                case GuildCampPieceKind.ScrollStall: return "MT_PuestoPergaminos";
                case GuildCampPieceKind.Bank: return "MT_Banco";
                case GuildCampPieceKind.Mailbox: return "MT_BuzonGremio";
                case GuildCampPieceKind.Barrel: return "MT_Gremio_barril";
                case GuildCampPieceKind.Tent: return "MT_Gremio_carpa";
                case GuildCampPieceKind.Chest: return "MT_Gremio_cofre";
                case GuildCampPieceKind.WeaponRack: return "MT_Gremio_armero";
                default: return string.Empty;
            }
        }
    }
}
