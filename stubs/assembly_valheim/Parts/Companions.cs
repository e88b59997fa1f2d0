// Stand-in for the game's members that the Companions part calls and patches (cooking station, ladder, inventory grid and moves, container use, piece wake-up ...): plain, single-player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    public Transform[] m_slots = new Transform[0];
}

public partial class Ladder : MonoBehaviour
{
    public Transform m_targetPos;
}

public partial class InventoryGrid : MonoBehaviour
{
    internal Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Puts amount units of item from fromInventory into the slot at pos, when it is empty.</summary>
    internal bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        if (m_inventory == null || m_inventory.GetItemAt(pos.x, pos.y) != null) return false;
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public partial class Container
{
    private bool m_inUse;

    public void SetInUse(bool inUse) => m_inUse = inUse;

    /// <summary>Stack All: the local player's stacks of kinds this container holds move into it.</summary>
    private void StackAll()
    {
        if (Player.m_localPlayer != null) m_inventory.StackAll(Player.m_localPlayer.GetInventory());
    }
}

public partial class Inventory
{
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || item == null || !fromInventory.m_inventory.Contains(item)) return;
        fromInventory.m_inventory.Remove(item);
        if (!AddItem(item)) fromInventory.m_inventory.Add(item);
        fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0 || GetItemAt(x, y) != null || !fromInventory.m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        moved.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(moved);
        fromInventory.RemoveItem(item, amount);
        Changed();
        return true;
    }

    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems())) MoveItemToThis(fromInventory, item);
    }

    /// <summary>Moves into this inventory the stacks of fromInventory whose kind it already holds; returns how many stacks moved.</summary>
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.GetAllItems()))
        {
            if (item.m_equipped || !HaveItem(item.m_shared.m_name)) continue;
            MoveItemToThis(fromInventory, item);
            moved++;
        }
        return moved;
    }
}

public partial class Piece
{
    public void Awake() { }
}

public partial class ItemDrop
{
    public bool m_autoPickup = true;

    public void SetQuality(int quality) => m_itemData.m_quality = quality;

    public partial class ItemData
    {
        /// <summary>Humanoid.m_unarmedWeapon stands here as the item itself, so its item data is the item.</summary>
        public ItemData m_itemData => this;

        public partial class SharedData
        {
            public float m_eitrRegenModifier;
            public string m_ammoType = "";
        }
    }
}

public partial class Inventory
{
    public bool HaveItem(string name, bool matchWorldLevel) => HaveItem(name);

    /// <summary>The inventory's height is fixed when it is made; a corpse's grows to fit its loot.</summary>
    public void SetHeight(int height) => typeof(Inventory).GetField(nameof(m_height), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(this, height);
}

public partial class CraftingStation
{
    public float m_rangeBuild = 20f;
    public int m_useAnimation;

    /// <summary>The station of that name within its build range of point; its level is 1 and one more for each extension of its kind near it.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in FindObjectsByType<CraftingStation>(FindObjectsSortMode.None))
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_rangeBuild) return station;
        return null;
    }

    public int GetLevel(bool checkExtensions = true) => 1 + (checkExtensions ? Array.FindAll(FindObjectsByType<StationExtension>(FindObjectsSortMode.None), e => e.m_craftingStation != null && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance).Length : 0);
}

public partial class Recipe
{
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + (quality - 1);
}

public partial class Fireplace
{
    public bool IsBurning()
    {
        ZNetView view = GetComponent<ZNetView>();
        return m_infiniteFuel || view != null && view.IsValid() && view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f;
    }
}

public partial class Container
{
    public ZNetView m_rootObjectOverride;
    public bool m_autoDestroyEmpty;
    public bool m_checkGuardStone = true;
}

public partial class CharacterDrop
{
    private bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) => m_dropsEnabled = enabled;
}

public static partial class ZDOVars
{
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
}

public partial class ZNet
{
    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);
}

/// <summary>Shakes the camera near an effect; nothing is rendered here.</summary>
public partial class CamShaker : MonoBehaviour { }

public partial class Character
{
    public float m_crouchSpeed = 2f;
    public float m_acceleration = 1f;
    public float m_jumpForceForward = 2f;
    public float m_jumpForceTiredFactor = 0.7f;
    public float m_airControl = 0.1f;
    protected CapsuleCollider m_collider;

    public virtual Skills GetSkills() => null;
}

public partial class Player
{
    /// <summary>Equipment and status effects change no pace here.</summary>
    private float GetJogSpeedFactor() => 1f;
    private float GetRunSpeedFactor() => 1f;
}

public partial class Skills
{
    public float GetSkillFactor(SkillType skillType) => GetSkillLevel(skillType) / 100f;
}

public partial class Humanoid
{
    /// <summary>Drops amount units of item from inventory on the ground in front of the character.</summary>
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null || item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (item.m_equipped) UnequipItem(item, false);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) if (item.m_equipped) UnequipItem(item, false);
    }

    /// <summary>Armour, capes and ammo are worn, one of each kind, and never held in a hand.</summary>
    private readonly List<ItemDrop.ItemData> m_wornItems = new List<ItemDrop.ItemData>();

    private bool Wear(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type != ItemDrop.ItemData.ItemType.Helmet && type != ItemDrop.ItemData.ItemType.Chest && type != ItemDrop.ItemData.ItemType.Legs
            && type != ItemDrop.ItemData.ItemType.Shoulder && type != ItemDrop.ItemData.ItemType.Ammo) return false;
        foreach (ItemDrop.ItemData worn in m_wornItems.FindAll(w => w.m_shared.m_itemType == type)) { worn.m_equipped = false; m_wornItems.Remove(worn); }
        m_wornItems.Add(item);
        return true;
    }
}

/// <summary>A seat: sitting attaches the user to its attach point.</summary>
public partial class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public bool m_inShip;

    /// <summary>Nobody sits down in this world, so no chair is taken.</summary>
    public bool IsInUse() => false;
}

public partial class Bed
{
    public Transform m_spawnPoint;
}

public partial class Pickable
{
    private bool m_picked;

    public bool CanBePicked() => !m_picked;

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_picked, picked);
    }
}

public partial class Ship
{
    private static Ship s_currentShip;

    public static Ship GetLocalShip() => s_currentShip;
}

public partial class Door
{
    public bool m_canNotBeClosed;
    public ItemDrop m_keyItem;
}

public partial class MonsterAI
{
    public bool m_avoidLava = true;
    public bool m_skipLavaTargets;
    public bool m_avoidLavaFlee = true;
}

public partial class Hud
{
    public CanvasGroup m_loadingScreen;
}

public partial class ZoneSystem
{
    public partial class ZoneLocation
    {
        public string m_prefabName = "";
        public float m_exteriorRadius = 20f;
    }

    public partial struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
}

public static partial class VanillaPrefabs
{
    private static readonly string[] CompanionPotions = { "MeadHealthMinor", "MeadHealthMedium", "MeadHealthMajor" };

    private static ItemRow Bow(string name, float damage) => new ItemRow(name, ItemDrop.ItemData.ItemType.Bow, 1, Skills.SkillType.Bows, damage);
    private static ItemRow Arrow(string name, float damage) => new ItemRow(name, ItemDrop.ItemData.ItemType.Ammo, 100, Skills.SkillType.Bows, damage);

    private static readonly ItemRow[] CompanionRangedItems =
    {
        Bow("Bow", 20f), Bow("BowFineWood", 30f), Bow("BowHuntsman", 40f), Bow("BowDraugrFang", 50f), Bow("BowSpineSnap", 60f),
        Bow("BowAshlands", 70f), Bow("BowAshlandsBlood", 70f), Bow("BowAshlandsStorm", 70f),
        new ItemRow("CrossbowRipper", ItemDrop.ItemData.ItemType.Bow, 1, Skills.SkillType.Crossbows, 120f),
        Arrow("ArrowFlint", 25f), Arrow("ArrowBronze", 30f), Arrow("ArrowFire", 30f), Arrow("ArrowIron", 40f), Arrow("ArrowPoison", 40f),
        Arrow("ArrowObsidian", 50f), Arrow("ArrowSilver", 55f), Arrow("ArrowFrost", 55f), Arrow("ArrowNeedle", 60f), Arrow("ArrowCharred", 80f),
        new ItemRow("BoltBlackmetal", ItemDrop.ItemData.ItemType.Ammo, 100, Skills.SkillType.Crossbows, 60f),
        new ItemRow("BoltCharred", ItemDrop.ItemData.ItemType.Ammo, 100, Skills.SkillType.Crossbows, 80f),
    };

    /// <summary>The arms and armour that only the adventurers' tables name, by tier.</summary>
    private static readonly ItemRow[] CompanionGearItems =
    {
        Shield("ShieldWoodTower", 18f), Shield("ShieldBoneTower", 20f), Shield("ShieldIronBuckler", 25f), Shield("ShieldSerpentscale", 35f), Shield("ShieldBlackmetalTower", 55f),
        Shield("ShieldCarapaceBuckler", 55f), Shield("ShieldFlametal", 70f), Shield("ShieldFlametalTower", 75f),
        TwoHanded("SledgeStagbreaker", Skills.SkillType.Clubs, 40f), OneHanded("KnifeChitin", Skills.SkillType.Knives, 40f), TwoHanded("SledgeIron", Skills.SkillType.Clubs, 70f),
        OneHanded("MaceFrost", Skills.SkillType.Clubs, 75f), TwoHanded("SledgeDemolisher", Skills.SkillType.Clubs, 115f), OneHanded("SwordDyrnwyn", Skills.SkillType.Swords, 140f),
        OneHanded("MaceEldner", Skills.SkillType.Clubs, 140f), TwoHanded("AxeBerzerkr", Skills.SkillType.Axes, 140f), OneHanded("SpearSplitner", Skills.SkillType.Spears, 130f),
        Helmet("HelmetMage_Ashlands", 26f), Cape("CapeAsksvin"),
    };

    /// <summary>The prefabs of the Companions jobs: the health meads a companion buys to restock, and the bows, crossbows,
    /// arrows and bolts, arms and armour of the adventurers' kits. Call after Register.</summary>
    public static void RegisterCompanions(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_Companions");
        root.SetActive(false);
        var rows = new List<ItemRow>(CompanionRangedItems);
        rows.AddRange(CompanionGearItems);
        foreach (string name in CompanionPotions) rows.Add(new ItemRow(name, ItemDrop.ItemData.ItemType.Consumable, 10));
        AddItems(rows, root.transform, scene, db);
    }
}
