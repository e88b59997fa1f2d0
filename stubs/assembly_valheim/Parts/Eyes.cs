// Stand-in for the game's members that the Eyes part calls (status icon text, item durability and set data, eitr use, bow draw, targeted creatures, damage modifiers, pickables) and the prefabs its jobs use: plain.
using UnityEngine;

public partial class StatusEffect
{
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public StatusEffect m_setStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public float m_durabilityDrain;
        }
    }
}

public partial class Player
{
    // The stand-in player has no bow draw.
    public bool IsDrawingBow() => false;
}



public partial class BaseAI
{
    /// <summary>The creature this AI hunts; only a monster AI hunts.</summary>
    public Character GetTargetCreature() => this is MonsterAI monster ? monster.GetTargetCreature() : null;
}

public partial class Pickable
{
    public string GetHoverName()
    {
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        return Localization.instance.Localize(drop != null ? drop.m_itemData.m_shared.m_name : Utils.GetPrefabName(gameObject));
    }
}

public static partial class VanillaPrefabs
{
    private static readonly ItemRow[] EyesItems =
    {
        new ItemRow("GreydwarfEye", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("LeatherScraps", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Iron", ItemDrop.ItemData.ItemType.Material, 30),
        new ItemRow("TrollHide", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Silver", ItemDrop.ItemData.ItemType.Material, 30),
        new ItemRow("Crystal", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("TrophyHatchling", ItemDrop.ItemData.ItemType.Trophy, 20),
        new ItemRow("Ruby", ItemDrop.ItemData.ItemType.Material, 30, value: 20),
    };

    /// <summary>The prefabs of the Eyes jobs: the eyes' materials, the workbench and forge, and a Greydwarf, a monster
    /// that swings at what it hunts (its swing sets an animation trigger). Call after Register, before world start.</summary>
    public static void RegisterEyes(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_Eyes");
        root.SetActive(false);
        AddItems(EyesItems, root.transform, scene, db);
        foreach (string name in new[] { "piece_workbench", "forge" })
        {
            if (scene.GetPrefab(name) != null) continue;
            GameObject station = PiecePrefab(name, root.transform);
            station.AddComponent<CraftingStation>().m_name = "$piece_" + name.Replace("piece_", "");
            scene.m_prefabs.Add(station);
        }
        if (scene.GetPrefab("Greydwarf") == null)
        {
            GameObject greydwarf = CreaturePrefab("Greydwarf", Character.Faction.ForestMonsters, 40f, true, root.transform);
            greydwarf.AddComponent<ZSyncAnimation>();
            scene.m_prefabs.Add(greydwarf);
        }
    }
}
