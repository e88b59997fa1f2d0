// Stand-in for the game's members that the Villages part uses (villager AI settings and following, spawning, generated zones, biome area, locations, fireplace fuel, removable pieces, wet weather) and the game's prefabs of its jobs: plain.
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI
{
    public bool m_attackPlayerObjects = true;
    public float m_fleeRange = 25f;
    public float m_fleeIfLowHealth;

    /// <summary>With no creature to hunt it walks to its follow target (runs when far) and stands within a metre of it.</summary>
    private void Follow(float dt)
    {
        if (m_follow == null) StopMoving();
        else MoveTo(dt, m_follow.transform.position, 1f, Utils.DistanceXZ(transform.position, m_follow.transform.position) > 10f);
    }
}

public partial class EnvMan
{
    public static bool IsWet() => instance != null && instance.GetCurrentEnvironment().m_isWet;
}

public partial class ZNetScene
{
    /// <summary>A networked object from its prefab: its ZNetView makes its ZDO.</summary>
    public GameObject SpawnObject(Vector3 position, Quaternion rotation, GameObject prefab) => Object.Instantiate(prefab, position, rotation);
}

public partial class ZoneSystem
{
    /// <summary>The zones whose ground has been made: the loaded ones.</summary>
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();

    private void LateUpdate() => m_generatedZones.UnionWith(m_zones.Keys);
}

/// <summary>Every point lies in its biome's median area.</summary>
public partial class WorldGenerator
{
    public Heightmap.BiomeArea GetBiomeArea(Vector3 point) => Heightmap.BiomeArea.Median;
}

/// <summary>A placed location; a no-build one forbids building within its exterior radius.</summary>
public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
            if (location != null && location.m_noBuild && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius) return true;
        return false;
    }
}

public partial class LocationProxy : MonoBehaviour { }

public partial class DungeonGenerator : MonoBehaviour { }

public partial class Fireplace
{
    public bool m_infiniteFuel;
}

public partial class Piece
{
    public bool m_canBeRemoved = true;
}

public static partial class VanillaPrefabs
{
    /// <summary>(name, type, stack, food, health regen) of the items the villagers ask for, use and sell.</summary>
    private static readonly (string Name, ItemDrop.ItemData.ItemType Type, int Stack, float Food, float Regen)[] VillageItems =
    {
        ("AxeStone", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0f, 0f),
        ("Wood", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f), ("RoundLog", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f),
        ("Flint", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f), ("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f),
        ("DeerHide", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f), ("Feathers", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f),
        ("Dandelion", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f), ("Thistle", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f),
        ("Entrails", ItemDrop.ItemData.ItemType.Material, 50, 0f, 0f), ("NeckTail", ItemDrop.ItemData.ItemType.Material, 20, 0f, 0f),
        ("RawMeat", ItemDrop.ItemData.ItemType.Material, 20, 0f, 0f), ("CarrotSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0f, 0f),
        ("TurnipSeeds", ItemDrop.ItemData.ItemType.Material, 100, 0f, 0f),
        ("Raspberry", ItemDrop.ItemData.ItemType.Consumable, 50, 7f, 1f), ("Blueberries", ItemDrop.ItemData.ItemType.Consumable, 50, 8f, 1f),
        ("Mushroom", ItemDrop.ItemData.ItemType.Consumable, 50, 15f, 1f), ("Honey", ItemDrop.ItemData.ItemType.Consumable, 50, 8f, 1f),
        ("Carrot", ItemDrop.ItemData.ItemType.Consumable, 50, 10f, 1f), ("Turnip", ItemDrop.ItemData.ItemType.Consumable, 50, 10f, 1f),
        ("NeckTailGrilled", ItemDrop.ItemData.ItemType.Consumable, 20, 25f, 2f), ("QueensJam", ItemDrop.ItemData.ItemType.Consumable, 10, 14f, 2f),
        ("BoarJerky", ItemDrop.ItemData.ItemType.Consumable, 10, 23f, 2f), ("CarrotSoup", ItemDrop.ItemData.ItemType.Consumable, 10, 15f, 2f),
        ("TurnipStew", ItemDrop.ItemData.ItemType.Consumable, 10, 18f, 2f), ("CookedMeat", ItemDrop.ItemData.ItemType.Consumable, 20, 30f, 2f),
        ("CookedDeerMeat", ItemDrop.ItemData.ItemType.Consumable, 20, 35f, 2f),
        ("MeadHealthMinor", ItemDrop.ItemData.ItemType.Consumable, 10, 0f, 0f), ("MeadStaminaMinor", ItemDrop.ItemData.ItemType.Consumable, 10, 0f, 0f),
        ("MeadTasty", ItemDrop.ItemData.ItemType.Consumable, 10, 0f, 0f), ("MeadPoisonResist", ItemDrop.ItemData.ItemType.Consumable, 10, 0f, 0f),
    };

    private static readonly string[] VillagePieces = { "piece_bench01", "wood_fence", "wood_stack", "piece_chair" };

    /// <summary>The prefabs of the Villages jobs: the items above, the camp's pieces, a torch with its fire and light, the
    /// crop plots and the boar; fire_pit gets its Fireplace. Call after Register and RegisterTrade, before AddPieceParts.</summary>
    public static void RegisterVillages(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_Villages");
        root.SetActive(false);
        foreach (var row in VillageItems)
        {
            if (scene.GetPrefab(row.Name) != null) continue;
            GameObject item = ItemPrefab(new ItemRow(row.Name, row.Type, row.Stack, row.Name == "AxeStone" ? Skills.SkillType.Axes : Skills.SkillType.None, row.Name == "AxeStone" ? 15f : 0f), root.transform);
            item.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = row.Food;
            item.GetComponent<ItemDrop>().m_itemData.m_shared.m_foodRegen = row.Regen;
            scene.m_prefabs.Add(item);
            db.m_items.Add(item);
        }
        foreach (string name in VillagePieces)
            if (scene.GetPrefab(name) == null) scene.m_prefabs.Add(PiecePrefab(name, root.transform));
        GameObject firePit = scene.GetPrefab("fire_pit");
        if (firePit.GetComponent<Fireplace>() == null) firePit.AddComponent<Fireplace>();
        if (scene.GetPrefab("piece_groundtorch_wood") == null)
        {
            GameObject torch = PiecePrefab("piece_groundtorch_wood", root.transform);
            torch.AddComponent<Fireplace>();
            Plain("fire", torch.transform).AddComponent<Light>();
            scene.m_prefabs.Add(torch);
        }
        foreach (string crop in new[] { "Carrot", "Turnip" })
        {
            if (scene.GetPrefab("Pickable_" + crop) != null) continue;
            GameObject plot = Networked("Pickable_" + crop, root.transform);
            plot.AddComponent<Pickable>().m_itemPrefab = db.GetItemPrefab(crop);
            scene.m_prefabs.Add(plot);
        }
        // The villagers are cloned from the Skeleton; like every creature of the game it syncs its animator.
        GameObject skeleton = scene.GetPrefab("Skeleton");
        if (skeleton.GetComponent<ZSyncAnimation>() == null) skeleton.AddComponent<ZSyncAnimation>();
        // The boar is hunted game that fights back: as the hunted deer (Parts/Guild.cs) it stands in the forest monsters' faction; a tamed farm boar sides with the players.
        if (scene.GetPrefab("Boar") == null) scene.m_prefabs.Add(CreaturePrefab("Boar", Character.Faction.ForestMonsters, 20f, false, root.transform));
    }
}
