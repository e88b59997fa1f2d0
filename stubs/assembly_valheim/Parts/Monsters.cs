// Stand-in for the game's members that the Monsters part calls and patches (ragdoll setup, ZDO state arrival and owner change, animation speed, level effects drawn by level, stat status effects): plain, single-player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Ragdoll
{
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop) { }
}

public partial class ZDO
{
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public void Deserialize(ZPackage pkg) { }
}

public partial class ZSyncAnimation
{
    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
}

public partial class LevelEffects
{
    [Serializable]
    public partial class LevelSetup
    {
        public float m_scale = 1f;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    private void Start()
    {
        Character character = GetComponentInParent<Character>();
        if (character != null) SetupLevelVisualization(character.GetLevel());
    }

    /// <summary>A starred creature is drawn at the scale of its level's setup; level 2 takes the first.</summary>
    public void SetupLevelVisualization(int level)
    {
        if (level <= 1) return;
        transform.localScale = Vector3.one * m_levelSetups[level - 2].m_scale;
    }
}

public partial class SE_Stats : StatusEffect
{
}

public partial class SE_Stats
{
    public float m_speedModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();

    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) => speed += baseSpeed * m_speedModifier;
    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers) => modifiers.Apply(m_mods);
}

public partial class SEMan
{
    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);
}

public partial class HitData
{
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);
}

public partial class MessageHud
{
    /// <summary>A message on the screen: printed, as the player's own messages are.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false, bool localize = true)
    {
        Debug.Log("[Message " + type + "] " + (localize ? Localization.instance.Localize(text) : text) + (amount > 1 ? " x" + amount : ""));
    }
}

/// <summary>A creature shows its name when the player looks at it.</summary>
public partial class Character : Hoverable
{
    public float m_runTurnSpeed = 300f;

    public static bool InInterior(Vector3 position) => false;
    public float GetMaxHealthBase() => m_health;
    public void TakeOff() { }
    public CapsuleCollider GetCollider() => GetComponent<CapsuleCollider>();
    public bool IsDodgeInvincible() => InDodge();
}

public partial class Humanoid
{
    protected float m_blockTimer = 9999f;

    // No stand-in humanoid draws a bow.
    public float GetAttackDrawPercentage() => 0f;

    protected override void Start()
    {
        base.Start();
        if (!IsPlayer() && m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && !m_nview.GetZDO().GetBool("itemsGiven"))
        {
            m_nview.GetZDO().Set("itemsGiven", true);
            GiveDefaultItems();
        }
    }

    /// <summary>The creature's own items go into its inventory, the first weapon (or its fists, a Hands item) in its hand and its armour and cape on its body.</summary>
    protected void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            if (IsHandWeapon(item) || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Hands ? m_rightItem == null : IsArmour(item)) EquipItem(item);
        }
    }

    private static bool IsArmour(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
            || type == ItemDrop.ItemData.ItemType.Shoulder;
    }

    private static bool IsHandWeapon(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Bow;
    }

    /// <summary>Equips the inventory weapon with the most damage.</summary>
    public void EquipBestWeapon(Character targetCreature, StaticTarget targetStatic, Character hurtFriend, Character friend)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (IsHandWeapon(item) && (best == null || item.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage())) best = item;
        if (best != null && !IsItemEquiped(best)) EquipItem(best);
    }
}

public partial class MonsterAI
{
    public bool m_circulateWhileCharging = true;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_aiAttackInterval = 2f;
            public Material m_armorMaterial;
        }
    }
}

public partial class Attack
{
    public bool m_bowDraw;
}

public partial class ZNetView
{
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;
}

public static partial class ZDOVars
{
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => new Vector2(v1.x - v0.x, v1.z - v0.z).magnitude;
}

public partial class Heightmap
{
    public bool IsLava(Vector3 worldPos, float lavaValue = 0.6f) => false;
}

public partial class VisEquipment
{
    [Serializable]
    public partial class PlayerModel
    {
        public Material m_baseMaterial;
    }

    private static readonly int s_chestTex = Shader.PropertyToID("_ChestTex");
    private static readonly int s_legsTex = Shader.PropertyToID("_LegsTex");
    public PlayerModel[] m_models = new PlayerModel[0];

    /// <summary>The material of the armor item with this prefab hash, whose chest and leg textures dress the body.</summary>
    private static Material ArmorMaterial(int hash)
    {
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return item != null ? item.m_itemData.m_shared.m_armorMaterial : null;
    }

    /// <summary>The body takes the model's base material and keeps the armor textures it wore.</summary>
    private void UpdateBaseModel()
    {
        if (m_bodyModel == null || m_models.Length == 0) return;
        Material baseMaterial = m_models[Mathf.Clamp(m_modelIndex, 0, m_models.Length - 1)].m_baseMaterial;
        if (baseMaterial == null) return;
        Material worn = m_bodyModel.material;
        var body = new Material(baseMaterial);
        if (worn != null) { body.SetTexture(s_chestTex, worn.GetTexture(s_chestTex)); body.SetTexture(s_legsTex, worn.GetTexture(s_legsTex)); }
        m_bodyModel.material = body;
    }
}

public static partial class VanillaPrefabs
{
    /// <summary>The prefabs of the Monsters jobs: a goblin shaman, a humanoid of the Plains that wards its kin and roots
    /// its foes; a troll of the Black Forest (tremor, rage), a blob of the Swamp (venom) and a deathsquito, a flier of
    /// the Plains. Call after Register.</summary>
    public static void RegisterMonsters(ZNetScene scene)
    {
        if (scene.GetPrefab("GoblinShaman") != null) return;
        var root = new GameObject("_VanillaPrefabs_Monsters");
        root.SetActive(false);
        GameObject shaman = CreaturePrefab("GoblinShaman", Character.Faction.PlainsMonsters, 100f, true, root.transform);
        shaman.AddComponent<ZSyncAnimation>();
        scene.m_prefabs.Add(shaman);
        scene.m_prefabs.Add(CreaturePrefab("Troll", Character.Faction.ForestMonsters, 600f, false, root.transform));
        scene.m_prefabs.Add(CreaturePrefab("Blob", Character.Faction.Undead, 50f, false, root.transform));
        scene.m_prefabs.Add(CreaturePrefab("Draugr_Ranged", Character.Faction.Undead, 100f, true, root.transform));
        GameObject squito = CreaturePrefab("Deathsquito", Character.Faction.PlainsMonsters, 10f, false, root.transform);
        squito.GetComponent<Character>().m_flying = true;
        scene.m_prefabs.Add(squito);
    }
}
