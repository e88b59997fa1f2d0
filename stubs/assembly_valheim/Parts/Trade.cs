// Stand-in for the game's trading and character save parts that the Trade part reads (Trader and its items, PlayerProfile, inventory stacks by prefab, Haldor and the items he deals in).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_buyKey = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    private void Start() { }

    /// <summary>The vanilla store list is not stood in: Use shows nothing.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt) => false;

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

/// <summary>The character save: SavePlayerData copies the player's custom data and inventory; Save keeps that copy as written.</summary>
public partial class PlayerProfile
{
    private Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private byte[] m_inventory = new byte[0];
    private Dictionary<string, string> m_savedCustomData = new Dictionary<string, string>();
    private byte[] m_savedInventory = new byte[0];

    public void SavePlayerData(Player player)
    {
        m_customData = new Dictionary<string, string>(player.m_customData);
        var package = new ZPackage();
        player.GetInventory().Save(package);
        m_inventory = package.GetArray();
    }

    public bool Save()
    {
        m_savedCustomData = new Dictionary<string, string>(m_customData);
        m_savedInventory = (byte[])m_inventory.Clone();
        return true;
    }
}

public partial class Game
{
    private readonly PlayerProfile m_playerProfile = new PlayerProfile();
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public partial class Inventory
{
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if ((name == null || item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality)) count += item.m_stack;
        return count;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name || itemQuality >= 0 && item.m_quality != itemQuality) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>Room for stack units of the prefab's item: the free space of its open stacks plus its empty slots.</summary>
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        int maxStack = Math.Max(1, shared.m_maxStackSize);
        if (stack < 0) stack = drop.m_itemData.m_stack;
        int room = (m_width * m_height - m_inventory.Count) * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == shared.m_name && item.m_quality == drop.m_itemData.m_quality) room += Math.Max(0, maxStack - item.m_stack);
        return stack <= room;
    }

    /// <summary>Adds amount units of the prefab's item, filling open stacks first.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(prefab, amount)) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    /// <summary>Each stack by its prefab name, with its stack, durability, quality, variant, equipped state, slot and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    /// <summary>Replaces the contents with the saved stacks; a stack whose prefab is unknown is dropped.</summary>
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop.ItemData item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_equipped = pkg.ReadBool();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_customData = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int j = 0; j < pairs; j++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        Changed();
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_blockPower;
        }
    }
}

public partial class ObjectDB
{
    /// <summary>The first recipe that makes the item.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe recipe in m_recipes)
            if (recipe != null && recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return recipe;
        return null;
    }
}

/// <summary>The world's biome at a world x and z, and its flat land 4 m above the water.</summary>
public partial class WorldGenerator
{
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel, bool waterAlwaysOcean) => GetBiome(new Vector3(wx, 0f, wy));
    public float GetHeight(float wx, float wy) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel + 4f : 0f;
}

public static partial class VanillaPrefabs
{
    private static readonly ItemRow[] TradeItems =
    {
        new ItemRow("FineWood", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Bronze", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Amber", ItemDrop.ItemData.ItemType.Material, 20, value: 5),
        new ItemRow("AmberPearl", ItemDrop.ItemData.ItemType.Material, 20, value: 10),
        new ItemRow("SilverNecklace", ItemDrop.ItemData.ItemType.Material, 20, value: 30),
        new ItemRow("FishingBait", ItemDrop.ItemData.ItemType.Material, 100),
        new ItemRow("YmirRemains", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Thunderstone", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Hammer", ItemDrop.ItemData.ItemType.Tool, 1),
    };

    /// <summary>(item, stack, price, required global key) of the trader Haldor.</summary>
    private static readonly (string Item, int Stack, int Price, string Key)[] HaldorItems =
    {
        ("FishingBait", 20, 10, ""), ("YmirRemains", 1, 120, ""), ("FishingRod", 1, 350, ""),
        ("BeltStrength", 1, 950, ""), ("Thunderstone", 1, 50, "defeated_gdking"),
    };

    /// <summary>The prefabs of the Trade jobs: the valuables and materials it deals in, the piece table the bank counter
    /// is cloned from, and the trader Haldor. Call after Register, before world start.</summary>
    public static void RegisterTrade(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_Trade");
        root.SetActive(false);
        AddItems(TradeItems, root.transform, scene, db);
        ItemDrop hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>();
        if (hammer.m_itemData.m_shared.m_buildPieces == null)
        {
            // The hammer's build table, where the game's pieces and the mods' hammer pieces are listed.
            GameObject table = Plain("_HammerPieceTable", root.transform);
            hammer.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
        }
        if (scene.GetPrefab("piece_table") == null) scene.m_prefabs.Add(PiecePrefab("piece_table", root.transform));
        if (scene.GetPrefab("Haldor") != null) return;
        GameObject haldor = Networked("Haldor", root.transform);
        haldor.AddComponent<CapsuleCollider>();
        Trader trader = haldor.AddComponent<Trader>();
        trader.m_name = "$npc_haldor";
        foreach (var entry in HaldorItems)
            trader.m_items.Add(new Trader.TradeItem
            {
                m_prefab = db.GetItemPrefab(entry.Item).GetComponent<ItemDrop>(), m_stack = entry.Stack,
                m_price = entry.Price, m_requiredGlobalKey = entry.Key,
            });
        scene.m_prefabs.Add(haldor);
    }
}
