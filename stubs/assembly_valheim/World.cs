// Stand-in for the game's world (Game, EnvMan, ZoneSystem with global keys and locations, SpawnSystem's wild creatures, Heightmap, TerrainModifier, ClutterSystem, EffectArea, Piece, Pickable, FootStep, Utils, ZInput, ZLog): zones, terrain heights, the locations placed over the map, helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() => instance = this;

    private void Start() { }

    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Shutdown does nothing in this stub, while Valheim's Game.Shutdown saves the player profile
    /// and the world and shuts down the network before leaving.
    /// </summary>
    public void Shutdown() { }
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    /// <summary>
    /// This stub counts a zone as loaded when any active heightmap covers the zone's centre point,
    /// whereas Valheim looks the zone up in the ZoneSystem's own table of loaded zones.
    /// </summary>
    public bool IsZoneLoaded(Vector2s zone) => Heightmap.FindHeightmap(new Vector3(zone.x * 64f, 0f, zone.y * 64f)) != null;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); SendGlobalKeys(ZRoutedRpc.Everybody); }
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
    public void ResetGlobalKeys() { m_globalKeys.Clear(); SendGlobalKeys(ZRoutedRpc.Everybody); }

    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    /// <summary>Places a location: its prefab at the point, turned by the rotation.</summary>
    public void SpawnLocation(ZoneLocation location, Vector3 position, Quaternion rotation) =>
        Instantiate(ZNetScene.instance.GetPrefab(location.m_prefab.Name), position, rotation);
}

/// <summary>The world's locations: spread over the map at world start, placed when their zone loads.</summary>
public partial class ZoneSystem
{
    /// <summary>The map's radius, and the spawn area about the start that no location takes.</summary>
    private const float WorldRadius = 10000f, SpawnAreaRadius = 800f;

    public partial class ZoneLocation
    {
        public Heightmap.Biome m_biome;
        public int m_quantity;
        public float m_minDistanceFromSimilar;
    }

    public partial struct PrefabReference
    {
        public GameObject Asset;
    }

    /// <summary>The locations that world generation places: the game's own, then those that mods add.</summary>
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    /// <summary>Each location its quantity of times, at points that the world id seeds, in its biomes, one to a zone, out of
    /// the spawn area and its least distance from its like; recorded unplaced.</summary>
    public void GenerateLocations()
    {
        foreach (ZoneLocation location in m_locations)
        {
            var random = new System.Random(unchecked((int)ZNet.instance.GetWorldUID() ^ location.m_prefabName.GetStableHashCode()));
            var placed = new List<Vector3>();
            // Placement here checks only the biome, one location per zone, the spawn area and the
            // least distance from similar locations; Valheim's generator also applies each
            // location's altitude, distance-from-centre and biome-area settings.
            for (int tries = 0; placed.Count < location.m_quantity && tries < 100000; tries++)
            {
                float radius = Mathf.Sqrt((float)random.NextDouble()) * WorldRadius, angle = (float)random.NextDouble() * 2f * Mathf.PI;
                var point = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                point.y = WorldGenerator.instance.GetHeight(point.x, point.z);
                Vector2s at = GetZone(point);
                var zone = new Vector2i(at.x, at.y);
                if (radius < SpawnAreaRadius || (WorldGenerator.instance.GetBiome(point) & location.m_biome) == 0 || m_locationInstances.ContainsKey(zone)
                    || placed.Any(other => Utils.DistanceXZ(other, point) < location.m_minDistanceFromSimilar)) continue;
                m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = point };
                placed.Add(point);
            }
        }
    }

    /// <summary>A zone that loads places its location: the location's objects are spawned and the instance marked placed.</summary>
    private void PlaceLocations(Vector2i zone)
    {
        if (!m_locationInstances.TryGetValue(zone, out LocationInstance instance) || instance.m_placed || instance.m_location == null) return;
        if (instance.m_location.m_prefab.Asset != null) SpawnLocation(instance.m_location, instance.m_position, Quaternion.identity);
        instance.m_placed = true;
        m_locationInstances[zone] = instance;
    }
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Center = 4, Everything = 7 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 32;
    public float m_scale = 1f;
    public float m_baseHeight = 30f;
    private int m_pokes;

    private void Awake() => s_heightmaps.Add(this);
    private void OnDestroy() => s_heightmaps.Remove(this);

    private float HalfSize => m_width * m_scale;

    private bool Contains(Vector3 point) => Mathf.Abs(point.x - transform.position.x) <= HalfSize && Mathf.Abs(point.z - transform.position.z) <= HalfSize;

    private float Distance(Vector3 point)
    {
        float dx = Mathf.Max(0f, Mathf.Abs(point.x - transform.position.x) - HalfSize);
        float dz = Mathf.Max(0f, Mathf.Abs(point.z - transform.position.z) - HalfSize);
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.FirstOrDefault(h => h != null && h.isActiveAndEnabled && h.Contains(point));

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap h in s_heightmaps)
            if (h != null && h.isActiveAndEnabled && h.Distance(point) <= radius) heightmaps.Add(h);
    }

    /// <summary>The base height with every active levelling TerrainModifier applied, in sort order.</summary>
    public bool GetWorldHeight(Vector3 worldPos, out float height)
    {
        height = m_baseHeight;
        if (!Contains(worldPos)) return false;
        // Here the height is worked out from the active levelling modifiers on every call; Valheim
        // instead samples the heights stored in the heightmap, which it rebuilds after the
        // modifiers change.
        foreach (TerrainModifier mod in TerrainModifier.GetAllInstances().OrderBy(m => m.m_sortOrder))
        {
            if (!mod.isActiveAndEnabled || !mod.m_level) continue;
            Vector3 center = mod.transform.position;
            float dx = worldPos.x - center.x, dz = worldPos.z - center.z;
            float distance = mod.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
            if (distance <= mod.m_levelRadius) height = center.y;
            else if (mod.m_smooth && distance <= mod.m_smoothRadius)
            {
                float t = Mathf.Pow(1f - (distance - mod.m_levelRadius) / Mathf.Max(0.0001f, mod.m_smoothRadius - mod.m_levelRadius), mod.m_smoothPower);
                height = Mathf.Lerp(height, center.y, t);
            }
        }
        return true;
    }

    /// <summary>
    /// Poke only counts calls in this stub; in Valheim it marks the heightmap to be rebuilt, either
    /// at once or on a later frame.
    /// </summary>
    public void Poke(int delayed, bool keepOnLoad) => m_pokes++;
}

public partial class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }

    private static readonly List<TerrainModifier> s_instances = new List<TerrainModifier>();
    private static bool m_triggerOnPlaced;

    public int m_sortOrder;
    public bool m_useTerrainCompiler;
    public bool m_playerModifiction;
    public bool m_square = true;
    public bool m_level;
    public float m_levelOffset;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
    public float m_smoothPower = 3f;
    public bool m_paintCleared = true;
    public bool m_paintHeightCheck;
    public PaintType m_paintType;
    public float m_paintRadius = 2f;
    public float m_paintStrength = 1f;
    private bool m_wasEnabled;

    private void Awake()
    {
        s_instances.Add(this);
        if (m_triggerOnPlaced) OnPlaced();
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void OnPlaced()
    {
        var heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, Mathf.Max(m_levelRadius, m_smoothRadius, m_paintRadius), heightmaps);
        foreach (Heightmap h in heightmaps) h.Poke(0, false);
    }

    public static void SetTriggerOnPlaced(bool trigger) => m_triggerOnPlaced = trigger;
    internal static List<TerrainModifier> GetAllInstances() => s_instances;
}

public partial class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// ResetGrass does nothing in this stub, while Valheim's ClutterSystem clears and regrows the
    /// clutter within the radius.
    /// </summary>
    public void ResetGrass(Vector3 center, float radius) { }
}

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type = Type.None;
    public float m_radius = 2f;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        // This stub compares the distance to each area's centre against its m_radius; Valheim
        // finds areas through a physics overlap with their colliders, so there the collider's
        // shape decides.
        foreach (EffectArea area in s_allAreas)
            if (area != null && area.isActiveAndEnabled && (area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) <= area.m_radius + radius)
                return area;
        return null;
    }
}

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100 }

    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
}

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public int m_minStationLevel = 1;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
}

public partial class FootStep : MonoBehaviour
{
    [Serializable]
    public partial class StepEffect
    {
        public string m_name = "";
        public EffectList m_effectPrefabs = new EffectList();
    }

    public List<StepEffect> m_effects = new List<StepEffect>();
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (clone >= 0) name = name.Substring(0, clone);
        int space = name.IndexOf(" (", StringComparison.Ordinal);
        if (space >= 0) name = name.Substring(0, space);
        return name.Trim();
    }
}

public partial class ZInput
{
    public static ZInput instance = new ZInput();

    /// <summary>Named buttons and their keys; the game's own defaults, and buttons added by mods.</summary>
    private readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        { "Attack", KeyCode.Mouse0 }, { "SecondaryAttack", KeyCode.Mouse2 }, { "Block", KeyCode.Mouse1 }, { "Use", KeyCode.E },
        { "Run", KeyCode.LeftShift }, { "Jump", KeyCode.Space }, { "Crouch", KeyCode.LeftControl }, { "Remove", KeyCode.Mouse2 },
        { "GP", KeyCode.F },
    };

    public void AddButton(string name, KeyCode key) => m_buttons[name] = key;

    private static KeyCode Key(string name) => instance != null && instance.m_buttons.TryGetValue(name, out KeyCode key) ? key : KeyCode.None;

    public static bool GetButton(string name) => Key(name) != KeyCode.None && Input.GetKey(Key(name));
    public static bool GetButtonDown(string name) => Key(name) != KeyCode.None && Input.GetKeyDown(Key(name));
    public static bool GetButtonUp(string name) => Key(name) != KeyCode.None && Input.GetKeyUp(Key(name));
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
}

public static partial class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}

public partial class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        // Damage here subtracts the raw total with no resistances, tool tier check, hit effects or
        // network call, unlike Valheim's Destructible, which first applies its damage modifiers
        // and its minimum tool tier.
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class TreeBase : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class SpawnArea : MonoBehaviour { }
public partial class CreatureSpawner : MonoBehaviour { }

/// <summary>The world's wild creatures: every 4 s, by each player, one of the creatures of the player's biome may start at a
/// random point 40-80 m away on loaded ground; by day a chance of 0.3 while fewer than 3 of the biome's kinds stand within
/// 80 m, at night 0.6 and 6. Disabled, it spawns nothing.</summary>
public partial class SpawnSystem : MonoBehaviour
{
    private static readonly Dictionary<Heightmap.Biome, string[]> s_wild = new Dictionary<Heightmap.Biome, string[]>
    {
        [Heightmap.Biome.Meadows] = new[] { "Boar" },
        [Heightmap.Biome.BlackForest] = new[] { "Greydwarf", "Skeleton", "Troll" },
        [Heightmap.Biome.Swamp] = new[] { "Draugr", "Draugr_Ranged", "Blob" },
        [Heightmap.Biome.Mountain] = new[] { "Wolf", "Hatchling" },
        [Heightmap.Biome.Plains] = new[] { "Deathsquito", "GoblinShaman" },
    };
    private float m_timer;

    private void Update()
    {
        if ((m_timer += Time.deltaTime) < 4f || ZNetScene.instance == null || ZoneSystem.instance == null) return;
        m_timer = 0f;
        bool night = EnvMan.IsNight();
        foreach (Player player in Player.GetAllPlayers())
        {
            Vector3 at = player.transform.position;
            if (!s_wild.TryGetValue(WorldGenerator.instance.GetBiome(at), out string[] kinds) || UnityEngine.Random.value >= (night ? 0.6f : 0.3f)) continue;
            GameObject[] prefabs = kinds.Select(k => ZNetScene.instance.GetPrefab(k)).Where(p => p != null).ToArray();
            if (prefabs.Length == 0 || prefabs.Sum(p => GetNrOfInstances(p, at, 80f)) >= (night ? 6 : 3)) continue;
            Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(40f, 80f);
            Vector3 point = at + new Vector3(ring.x, 0f, ring.y);
            if (!ZoneSystem.instance.GetGroundHeight(point, out float ground)) continue;
            point.y = ground;
            Instantiate(prefabs[UnityEngine.Random.Range(0, prefabs.Length)], point, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }
    }
}

public static partial class VanillaPrefabs
{
    /// <summary>The game's own locations that the code looks up by name, each in its biome.</summary>
    private static readonly (string Name, Heightmap.Biome Biome)[] GameLocations =
    {
        ("Eikthyrnir", Heightmap.Biome.Meadows), ("StoneCircle", Heightmap.Biome.Meadows), ("GDKing", Heightmap.Biome.BlackForest),
        ("Crypt2", Heightmap.Biome.BlackForest), ("TrollCave02", Heightmap.Biome.BlackForest), ("Bonemass", Heightmap.Biome.Swamp),
        ("SunkenCrypt4", Heightmap.Biome.Swamp), ("Dragonqueen", Heightmap.Biome.Mountain), ("MountainCave02", Heightmap.Biome.Mountain),
        ("GoblinKing", Heightmap.Biome.Plains), ("GoblinCamp2", Heightmap.Biome.Plains), ("Hildir_plainsfortress", Heightmap.Biome.Plains),
        ("Mistlands_DvergrBossEntrance1", Heightmap.Biome.Mistlands), ("FaderLocation", Heightmap.Biome.AshLands),
    };

    /// <summary>For the lead's world start, before Jotunn's locations: the game's locations for world generation, five of
    /// each, each a prefab holding its Location. Call after RegisterTeleport.</summary>
    public static void RegisterLocations(ZNetScene scene, ZoneSystem zones)
    {
        var root = new GameObject("_VanillaPrefabs_Locations");
        root.SetActive(false);
        foreach ((string name, Heightmap.Biome biome) in GameLocations)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null)
            {
                prefab = new GameObject(name);
                prefab.transform.SetParent(root.transform, false);
                prefab.AddComponent<Location>();
                scene.m_nonNetViewPrefabs.Add(prefab);
            }
            zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new ZoneSystem.PrefabReference { Name = name, Asset = prefab }, m_biome = biome, m_quantity = 5 });
        }
    }
}
