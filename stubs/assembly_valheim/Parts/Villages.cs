// Stand-in for the game's members that the Villages part uses (villager loadout and AI settings, follow target, spawning, ground height, generated zones, locations, fireplaces, taming, wet weather): plain.
using System.Collections.Generic;
using UnityEngine;

public partial class Humanoid
{
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    public partial class RandomItem
    {
        public GameObject m_prefab;
        public float m_chance = 0.5f;
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public RandomItem[] m_randomItems = new RandomItem[0];
}

public partial class Character
{
    public string m_bossEvent = "";

    /// <summary>Tamed state, kept in the creature's ZDO where IsTamed reads it.</summary>
    public void SetTamed(bool tamed)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }
}

public partial class MonsterAI
{
    public bool m_attackPlayerObjects = true;
    public float m_fleeRange = 25f;
    public float m_fleeIfLowHealth;
    public float m_circleTargetInterval;
    private GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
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

    /// <summary>The terrain height under a point; false where no terrain is loaded.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        height = 0f;
        return heightmap != null && heightmap.GetWorldHeight(p, out height);
    }
}

/// <summary>The world's one biome: every point lies in its median area.</summary>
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

public partial class Fireplace : MonoBehaviour
{
    public bool m_infiniteFuel;
}

public partial class Piece
{
    public bool m_canBeRemoved = true;
}
