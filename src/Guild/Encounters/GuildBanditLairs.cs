/*
 * Registers bandit lair content with Jotunn: a warlord prefab, two banner prefabs and two custom
 * locations built from layouts. RegisterPrefabs must run first. It subscribes RegisterLocations to
 * the vanilla-locations event, and that handler unsubscribes itself so each location is added
 * once. Each location container is filled with layout pieces that snap to the ground, then placed
 * in the given biomes with limits on altitude, terrain slope and spacing.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PRIRONOR.Guild.Encounters;

internal static class GuildBanditLairs
{
    internal const string CampLocation = "MT_CampamentoBandido";
    internal const string FortLocation = "MT_FortalezaBandida";

    private const string BannerBase = "piece_banner01";

    /// <summary>
    /// The warlord component is added only if the registered prefab does not already carry one.
    /// </summary>
    internal static void RegisterPrefabs(ManualLogSource logger)
    {
        GameObject warlord = GuildBanditSpawner.Register("MT_CaudilloBandido", "guild_warlord_name", true, logger);
        if (warlord != null && warlord.GetComponent<GuildBanditWarlord>() == null)
            warlord.AddComponent<GuildBanditWarlord>();

        Banner("MT_EstandarteBandido", GuildLairKind.Camp, logger);
        Banner("MT_EstandarteBandidoFortaleza", GuildLairKind.Fort, logger);
        ZoneManager.OnVanillaLocationsAvailable += RegisterLocations;
    }

    /// <summary>
    /// Clones the vanilla banner, makes it unremovable, gives it a translated name, removes its
    /// WearNTear component and tags it with the lair kind. If cloning fails, it logs a warning and
    /// registers nothing.
    /// </summary>
    private static void Banner(string name, GuildLairKind kind, ManualLogSource logger)
    {
        GameObject banner = PrefabManager.Instance.CreateClonedPrefab(name, BannerBase);
        if (banner == null)
        {
            logger?.LogWarning("[MT.Guild] Could not clone piece_banner01 for bandit lairs.");
            return;
        }
        Piece piece = banner.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_canBeRemoved = false;
            piece.m_name = PRIRONOR.Guild.Localization.Tr.Token("guild_lair_banner");
        }
        WearNTear wear = banner.GetComponent<WearNTear>();
        if (wear != null)
            UnityEngine.Object.DestroyImmediate(wear);
        banner.AddComponent<GuildBanditLairBanner>().Kind = kind;
        PrefabManager.Instance.AddPrefab(new CustomPrefab(banner, true));
    }

    /// <summary>
    /// The camp places 35 instances across four biomes; the fort places 30 across three, leaving
    /// out Meadows.
    /// </summary>
    private static void RegisterLocations()
    {
        ZoneManager.OnVanillaLocationsAvailable -= RegisterLocations;
        Register(CampLocation, GuildLairKind.Camp, 35,
            Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands);
        Register(FortLocation, GuildLairKind.Fort, 30,
            Heightmap.Biome.BlackForest | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands);
    }

    /// <summary>
    /// Layout entries whose prefab cannot be found are skipped and not counted. Each piece's
    /// SnapToGround offset is set to its layout Y, so it keeps that height above the ground.
    /// </summary>
    private static void Register(string name, GuildLairKind kind, int quantity, Heightmap.Biome biomes)
    {
        GameObject container = ZoneManager.Instance.CreateLocationContainer(name);
        if (container == null)
            return;
        List<GuildLairPiece> layout = GuildLairCustomLayout.Layout(kind);
        float exterior_radius = GuildLairRules.FootprintRadius(layout, kind);
        int count = 0;
        for (int index = 0; index < layout.Count; index++)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(layout[index].Prefab);
            if (prefab == null)
                continue;
            GameObject child = UnityEngine.Object.Instantiate(prefab, container.transform);
            child.transform.localPosition = new Vector3(layout[index].X, layout[index].Y, layout[index].Z);
            child.transform.localRotation = new Quaternion(layout[index].Rx, layout[index].Ry,
                layout[index].Rz, layout[index].Rw);
            child.transform.localScale = new Vector3(layout[index].Sx, layout[index].Sy, layout[index].Sz);
            SnapToGround snap = child.GetComponent<SnapToGround>() ?? child.AddComponent<SnapToGround>();
            snap.m_offset = layout[index].Y;
            count++;
        }

        GuildLairRules.Radius(kind);
        // The exterior radius is the layout footprint plus 3 m. Placement needs altitude between 4
        // and 120, a terrain delta of at most 2.5, and at least 600 m from a similar lair.
        ZoneManager.Instance.AddCustomLocation(new CustomLocation(container, false, new LocationConfig
        {
            Biome = biomes,
            BiomeArea = Heightmap.BiomeArea.Median,
            Quantity = quantity,
            Priotized = false,
            ExteriorRadius = exterior_radius + 3f,
            ClearArea = true,
            RandomRotation = true,
            MinAltitude = 4f,
            MaxAltitude = 120f,
            MaxTerrainDelta = 2.5f,
            MinDistanceFromSimilar = 600f,
            InForest = false
        }));
        Debug.Log("[MT.Guild] Bandit lair location '" + name + "' registered (" + count + " pieces, "
            + quantity + ").");
    }
}
