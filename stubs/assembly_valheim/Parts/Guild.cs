// Stand-in for the game's parts that the Guild part reads (bed hover text, terrain paint operations, the build ghost's check, the placement it guards and the build tool's removal, a text localized with its words, a sector range by two areas, the guild camp's prefabs).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Bed : Hoverable
{
    public string GetHoverText() => "$piece_bed";
    public string GetHoverName() => "$piece_bed";
}

public partial class EnvMan
{
    /// <summary>Sleep is allowed at night.</summary>
    public static bool CanSleep() => instance != null && IsNight();
}

public partial class Humanoid
{
    public ItemDrop.ItemData LeftItem => m_leftItem;
    private Transform m_attachPoint;
    private string m_attachAnimation;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset)
    {
        m_attachPoint = attachPoint;
        m_attachAnimation = attachAnimation;
        transform.position = attachPoint.position;
        if (isBed && this is Player player) player.SetSleeping(true);
    }
}

public partial class Character
{
    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (character != null && Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }
}

public partial class Player
{
    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (Player player in s_players)
            if (player != null && Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }
}

/// <summary>The build ghost: while one is up it is checked each frame; the stand-in's own check finds every place valid.</summary>
public partial class Player
{
    public enum PlacementStatus { Valid, Invalid }

    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private bool m_placementGhostValid;

    private void LateUpdate()
    {
        if (m_placementGhost != null) UpdatePlacementGhost(false);
        if (this == m_localPlayer && TakeInput() && GetCurrentWeapon()?.m_shared.m_buildPieces != null && ZInput.GetButtonDown("Remove")) RemovePiece();
    }

    /// <summary>The build tool's Remove takes down the piece that a player built in front of this one (where the game's
    /// crosshair would be on it).</summary>
    private bool RemovePiece()
    {
        Vector3 at = transform.position + transform.forward * 2f;
        Piece piece = null;
        foreach (Piece p in FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (p.IsPlacedByPlayer() && Vector3.Distance(p.transform.position, at) < 2f && (piece == null || Vector3.Distance(p.transform.position, at) < Vector3.Distance(piece.transform.position, at))) piece = p;
        WearNTear wear = piece != null ? piece.GetComponent<WearNTear>() : null;
        if (wear == null) return false;
        wear.Destroy();
        return true;
    }

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    private void SetPlacementGhostValid(bool valid) => m_placementGhostValid = valid;

    /// <summary>The build click: the piece's ghost is checked where it would stand; on a valid place the piece is placed
    /// there with this player as its creator.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(piece.gameObject, pos, rot);
        ZNetView.m_forceDisableInit = false;
        UpdatePlacementGhost(false);
        DestroyImmediate(m_placementGhost);
        m_placementGhost = null;
        if (m_placementStatus != PlacementStatus.Valid) return false;
        Instantiate(piece.gameObject, pos, rot).GetComponent<Piece>().SetCreator(GetPlayerID(), default);
        return true;
    }
}

public partial struct SimulationDistance
{
    public SimulationDistance(int area, int distantArea) : this(area, distantArea, false) { }
}

public partial class SEMan
{
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
}

public partial class BaseAI
{
    private Vector3 m_patrolPoint;
    private bool m_patrol;

    private void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    public bool CanSenseTarget(Character target) => CanSenseTarget(transform, transform.position, m_hearRange, m_viewRange, m_viewAngle, m_alerted, false, target, true, true);
}

public partial class MonsterAI
{
    public bool m_circulateWhileChargingFlying;
    public float m_maxChaseDistance;
}

public partial class Inventory
{
    public int NrOfItems() => m_inventory.Count;
}

public partial class Piece
{
    public bool m_notOnFloor;
    public bool m_inCeilingOnly;
    public bool m_groundOnly;
    public bool m_notOnWood;
    public bool m_clipEverything;
    public bool m_notOnTiltingSurface;
    public bool m_noInWater;
}

/// <summary>Puts its object on the terrain at start, m_offset above the ground.</summary>
public partial class SnapToGround : MonoBehaviour
{
    public float m_offset;

    private void Start()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x, ZoneSystem.instance.GetGroundHeight(p) + m_offset, p.z);
    }
}

/// <summary>The game's path finder: no navigation mesh is built here.</summary>
public partial class Pathfinding : MonoBehaviour
{
    public static Pathfinding instance;
}

public partial class Location
{
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
            if (location != null && Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius) return location;
        return null;
    }
}

public partial class ZoneSystem
{
    public partial class ZoneLocation
    {
        public PrefabReference m_prefab;
    }

    /// <summary>The location's prefab as the game refers to it, by name.</summary>
    public partial struct PrefabReference
    {
        public string Name;
    }

    public bool LocationsGenerated => true;

    public IEnumerable<LocationInstance> GetLocationList() => m_locationInstances.Values;

    public bool FindLocations(string name, ref List<LocationInstance> locations)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location != null && instance.m_location.m_prefabName == name) locations.Add(instance);
        return locations.Count > 0;
    }
}


public partial class ZNetView
{
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B), typeof(K));
}

/// <summary>Terrain operation settings: kept as set; painting is not drawn.</summary>
public partial class TerrainOp : MonoBehaviour
{
    public Settings m_settings = new Settings();

    public class Settings
    {
        public bool m_level;
        public bool m_raise;
        public bool m_smooth;
        public bool m_paintCleared;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius;
    }
}

public partial class Localization
{
    /// <summary>The text localized, with its words put in for {0}, {1} ...</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        for (int i = 0; i < words.Length; i++) result = result.Replace("{" + i + "}", words[i]);
        return result;
    }

    /// <summary>Chooses the language; the words already added stay.</summary>
    public bool SetupLanguage(string language)
    {
        m_language = language;
        return true;
    }
}

public static partial class VanillaPrefabs
{
    /// <summary>The village armour that the bandits' tables and the armory name, and the material stand's goods.</summary>
    private static readonly ItemRow[] GuildItems =
    {
        Chest("ArmorLeatherChest", 2f), Legs("ArmorLeatherLegs", 2f),
        Resource("BoneFragments", 50), Resource("CopperOre", 30), Resource("TinOre", 30), Resource("Copper", 30), Resource("Tin", 30), Resource("BronzeNails", 100),
        Resource("IronScrap", 30), Resource("IronNails", 100), Resource("Chain", 50), Resource("SilverOre", 30), Resource("Tar", 50), Resource("Flax", 50),
        Resource("LinenThread", 50), Resource("BlackMetalScrap", 30), Resource("BlackMarble", 50), Resource("Sap", 50), Resource("Grausten", 50),
    };

    private static ItemRow Resource(string name, int stack) => new ItemRow(name, ItemDrop.ItemData.ItemType.Material, stack);

    /// <summary>The prefabs of the Guild jobs: the items above, the camp's banner (a piece that can break) and gate, the elite draugr the outlaws are cloned from, and the deer of the hunt contracts. Call after Register, before world start.</summary>
    public static void RegisterGuild(ZNetScene scene, ObjectDB db)
    {
        if (scene.GetPrefab("piece_banner01") != null) return;
        var root = new GameObject("_VanillaPrefabs_Guild");
        root.SetActive(false);
        AddItems(GuildItems, root.transform, scene, db);
        GameObject banner = PiecePrefab("piece_banner01", root.transform);
        banner.AddComponent<WearNTear>();
        scene.m_prefabs.Add(banner);
        GameObject gate = PiecePrefab("wood_gate", root.transform);
        gate.AddComponent<Door>();
        scene.m_prefabs.Add(gate);
        GameObject draugr = CreaturePrefab("Draugr_Elite", Character.Faction.Undead, 200f, true, root.transform);
        scene.m_prefabs.Add(draugr);
        AddWeaponsParts(draugr);
        Die(draugr.GetComponent<Character>(), scene, root.transform);
        // The hunt contracts' deer: in this stand-in an AnimalsVeg creature is nobody's enemy (BaseAI.IsEnemy), so a hunted deer stands in the forest monsters' faction; it is game, with an AnimalAI as the game's deer has.
        GameObject deer = CreaturePrefab("Deer", Character.Faction.ForestMonsters, 10f, false, root.transform);
        UnityEngine.Object.DestroyImmediate(deer.GetComponent<MonsterAI>());
        deer.AddComponent<AnimalAI>();
        scene.m_prefabs.Add(deer);
    }
}

public partial class ZoneSystem
{
    /// <summary>The server hands its global keys to the peers: here, to this machine's own receiver.</summary>
    private void SendGlobalKeys(long peer) => RPC_GlobalKeys(peer, GetGlobalKeys());

    private void RPC_GlobalKeys(long sender, List<string> keys)
    {
        m_globalKeys.Clear();
        foreach (string key in keys) m_globalKeys.Add(key);
    }
}
