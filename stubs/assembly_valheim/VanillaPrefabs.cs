// Stand-in for the game's own prefabs: the ones the project's code clones, spawns or looks up by name, each a plain
// GameObject with the components of its kind that the code reads. World start puts them in ZNetScene and ObjectDB.
using System.Collections.Generic;
using UnityEngine;

public static partial class VanillaPrefabs
{
    private struct ItemRow
    {
        public string Name; public ItemDrop.ItemData.ItemType Type; public int Stack; public Skills.SkillType Skill; public float Damage; public float Armor; public int Value;
        public ItemRow(string name, ItemDrop.ItemData.ItemType type, int stack, Skills.SkillType skill = Skills.SkillType.None, float damage = 0f, float armor = 0f, int value = 0)
        { Name = name; Type = type; Stack = stack; Skill = skill; Damage = damage; Armor = armor; Value = value; }
    }

    private static readonly ItemRow[] Items =
    {
        new ItemRow("Coins", ItemDrop.ItemData.ItemType.Material, 999, value: 1),
        new ItemRow("Resin", ItemDrop.ItemData.ItemType.Material, 50, value: 0),
        new ItemRow("Stone", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Clubs, 12f),
        new ItemRow("SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Swords, 55f),
        new ItemRow("KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Knives, 10f),
        new ItemRow("AxeIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Axes, 40f),
        new ItemRow("PickaxeAntler", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.Pickaxes, 12f),
        new ItemRow("Hoe", ItemDrop.ItemData.ItemType.Tool, 1),
        new ItemRow("FishingRod", ItemDrop.ItemData.ItemType.Tool, 1, Skills.SkillType.Fishing),
        new ItemRow("StaffFireball", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.ElementalMagic, 60f),
        new ItemRow("StaffGreenRoots", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.ElementalMagic, 20f),
        new ItemRow("skeleton_bow", ItemDrop.ItemData.ItemType.Bow, 1, Skills.SkillType.Bows, 14f),
        new ItemRow("ArrowWood", ItemDrop.ItemData.ItemType.Ammo, 100, Skills.SkillType.Bows, 22f),
        new ItemRow("ArrowCarapace", ItemDrop.ItemData.ItemType.Ammo, 100, Skills.SkillType.Bows, 72f),
        new ItemRow("ShieldIronTower", ItemDrop.ItemData.ItemType.Shield, 1, Skills.SkillType.Blocking, armor: 0f),
        new ItemRow("HelmetLeather", ItemDrop.ItemData.ItemType.Helmet, 1, armor: 2f),
        new ItemRow("ArmorRagsChest", ItemDrop.ItemData.ItemType.Chest, 1, armor: 2f),
        new ItemRow("ArmorRagsLegs", ItemDrop.ItemData.ItemType.Legs, 1, armor: 2f),
        new ItemRow("ArmorBronzeChest", ItemDrop.ItemData.ItemType.Chest, 1, armor: 8f),
        new ItemRow("CapeLinen", ItemDrop.ItemData.ItemType.Shoulder, 1, armor: 1f),
        new ItemRow("CapeDeerHide", ItemDrop.ItemData.ItemType.Shoulder, 1, armor: 1f),
        new ItemRow("BeltStrength", ItemDrop.ItemData.ItemType.Utility, 1),
        // The weapons, armour and meads that several parts' tables name, by tier: Meadows, Black Forest, Swamp, Mountain, Plains, Mistlands, Ash Lands.
        OneHanded("AxeFlint", Skills.SkillType.Axes, 18f), new ItemRow("Torch", ItemDrop.ItemData.ItemType.Torch, 1, Skills.SkillType.Clubs, 4f),
        OneHanded("KnifeCopper", Skills.SkillType.Knives, 25f), OneHanded("AxeBronze", Skills.SkillType.Axes, 33f), OneHanded("MaceBronze", Skills.SkillType.Clubs, 35f), OneHanded("SpearBronze", Skills.SkillType.Spears, 35f),
        OneHanded("SpearElderbark", Skills.SkillType.Spears, 50f), TwoHanded("AtgeirIron", Skills.SkillType.Polearms, 55f), TwoHanded("Battleaxe", Skills.SkillType.Axes, 60f),
        OneHanded("KnifeSilver", Skills.SkillType.Knives, 55f), OneHanded("SpearWolfFang", Skills.SkillType.Spears, 70f), OneHanded("MaceSilver", Skills.SkillType.Clubs, 75f), TwoHanded("BattleaxeCrystal", Skills.SkillType.Axes, 85f),
        OneHanded("KnifeBlackMetal", Skills.SkillType.Knives, 70f), OneHanded("AxeBlackMetal", Skills.SkillType.Axes, 90f), OneHanded("MaceNeedle", Skills.SkillType.Clubs, 95f),
        TwoHanded("KnifeSkollAndHati", Skills.SkillType.Knives, 90f), OneHanded("SpearCarapace", Skills.SkillType.Spears, 105f), OneHanded("AxeJotunBane", Skills.SkillType.Axes, 110f),
        TwoHanded("THSwordSlayer", Skills.SkillType.Swords, 150f),
        Shield("ShieldWood", 10f), Shield("ShieldBronzeBuckler", 15f), Shield("ShieldBanded", 25f), Shield("ShieldSilver", 40f), Shield("ShieldBlackmetal", 50f), Shield("ShieldCarapace", 60f),
        Helmet("HelmetTrollLeather", 6f), Chest("ArmorTrollLeatherChest", 6f), Legs("ArmorTrollLeatherLegs", 6f), Helmet("HelmetBronze", 8f), Legs("ArmorBronzeLegs", 8f),
        Helmet("HelmetRoot", 10f), Chest("ArmorRootChest", 10f), Legs("ArmorRootLegs", 10f), Helmet("HelmetIron", 14f), Chest("ArmorIronChest", 14f), Legs("ArmorIronLegs", 14f),
        Helmet("HelmetFenring", 16f), Chest("ArmorFenringChest", 16f), Legs("ArmorFenringLegs", 16f), Helmet("HelmetDrake", 20f), Chest("ArmorWolfChest", 20f), Legs("ArmorWolfLegs", 20f),
        Helmet("HelmetMage", 18f), Chest("ArmorMageChest", 18f), Legs("ArmorMageLegs", 18f), Helmet("HelmetPadded", 26f), Chest("ArmorPaddedCuirass", 26f), Legs("ArmorPaddedGreaves", 26f),
        Helmet("HelmetCarapace", 30f), Chest("ArmorCarapaceChest", 30f), Legs("ArmorCarapaceLegs", 30f),
        Chest("ArmorMageChest_Ashlands", 26f), Legs("ArmorMageLegs_Ashlands", 26f), Helmet("HelmetAshlandsMediumHood", 32f), Chest("ArmorAshlandsMediumChest", 32f), Legs("ArmorAshlandsMediumlegs", 32f),
        Helmet("HelmetFlametal", 38f), Chest("ArmorFlametalChest", 38f), Legs("ArmorFlametalLegs", 38f),
        Cape("CapeTrollHide"), Cape("CapeWolf"), Cape("CapeLox"), Cape("CapeAsh"),
        new ItemRow("MeadStaminaMedium", ItemDrop.ItemData.ItemType.Consumable, 10), new ItemRow("MeadFrostResist", ItemDrop.ItemData.ItemType.Consumable, 10),
    };

    private static ItemRow OneHanded(string name, Skills.SkillType skill, float damage) => new ItemRow(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, skill, damage);
    private static ItemRow TwoHanded(string name, Skills.SkillType skill, float damage) => new ItemRow(name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, skill, damage);
    /// <summary>A shield's armour is its block armour.</summary>
    private static ItemRow Shield(string name, float block) => new ItemRow(name, ItemDrop.ItemData.ItemType.Shield, 1, Skills.SkillType.Blocking, armor: block);
    private static ItemRow Helmet(string name, float armor) => new ItemRow(name, ItemDrop.ItemData.ItemType.Helmet, 1, armor: armor);
    private static ItemRow Chest(string name, float armor) => new ItemRow(name, ItemDrop.ItemData.ItemType.Chest, 1, armor: armor);
    private static ItemRow Legs(string name, float armor) => new ItemRow(name, ItemDrop.ItemData.ItemType.Legs, 1, armor: armor);
    private static ItemRow Cape(string name) => new ItemRow(name, ItemDrop.ItemData.ItemType.Shoulder, 1, armor: 1f);

    private static readonly (string Name, Character.Faction Faction, float Health, bool Humanoid)[] Creatures =
    {
        ("Skeleton", Character.Faction.Undead, 40f, true),
        ("Draugr", Character.Faction.Undead, 100f, true),
        ("Dverger", Character.Faction.Dverger, 200f, true),
        ("Hatchling", Character.Faction.MountainMonsters, 100f, false),
        ("Raven", Character.Faction.Players, 10f, false),
    };

    /// <summary>The blow of each creature that fights with its own body (claws, tusks, fists, bite): its attack, with which
    /// its MonsterAI strikes, rising with the creature's biome and size.</summary>
    private static readonly Dictionary<string, float> Attacks = new Dictionary<string, float>
    {
        ["Greydwarf"] = 5f, ["Boar"] = 10f, ["Eikthyr"] = 20f, ["Blob"] = 15f, ["Surtling"] = 20f, ["TentaRoot"] = 20f, ["Troll"] = 40f,
        ["Wolf"] = 25f, ["Hatchling"] = 25f, ["Moose"] = 30f, ["StoneGolem"] = 60f, ["Deathsquito"] = 40f, ["Lox"] = 50f, ["Seeker"] = 50f, ["Asksvin"] = 60f,
    };

    private static readonly string[] Pieces =
    {
        "fire_pit", "bed", "wood_pole2", "wood_beam", "stone_wall_2x1", "stone_floor_2x2", "stake_wall", "sign",
        "piece_stonecutter", "piece_cookingstation", "guard_stone", "paved_road", "rock4_forest", "Rock_3",
    };

    private static readonly string[] Effects =
    {
        "fx_land", "fx_StaffShield_Hit", "vfx_odin_despawn", "vfx_RockHit", "fx_raven_despawn", "sfx_spear_throw",
        "sfx_sledge_hit", "sfx_shield_blocked", "sfx_crossbow_fire", "sfx_bow_fire", "sfx_ballista_fire", "sfx_arbalest_fire",
    };

    private static readonly string[] Projectiles = { "troll_throw_projectile", "projectile_troll_stone", "bow_projectile" };

    /// <summary>Builds every prefab under an inactive root (so no Awake runs on them) and adds them to the scene and database.</summary>
    public static void Register(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs");
        root.SetActive(false);
        GameObject player = PlayerPrefab(root.transform);
        scene.m_prefabs.Add(player);
        Die(player.GetComponent<Character>(), scene, root.transform);
        foreach (string name in Projectiles)
        {
            GameObject projectile = Networked(name, root.transform);
            projectile.AddComponent<Projectile>();
            scene.m_prefabs.Add(projectile);
        }
        foreach (ItemRow row in Items)
        {
            GameObject item = ItemPrefab(row, root.transform);
            scene.m_prefabs.Add(item);
            db.m_items.Add(item);
        }
        foreach (var c in Creatures)
        {
            GameObject creature = CreaturePrefab(c.Name, c.Faction, c.Health, c.Humanoid, root.transform);
            scene.m_prefabs.Add(creature);
            if (c.Humanoid) Die(creature.GetComponent<Character>(), scene, root.transform);
        }
        foreach (string name in Pieces) scene.m_prefabs.Add(PiecePrefab(name, root.transform));
        foreach (string name in Effects) scene.m_nonNetViewPrefabs.Add(Plain(name, root.transform));
    }

    /// <summary>Registers each row whose name no prefab has yet.</summary>
    private static void AddItems(IEnumerable<ItemRow> rows, Transform parent, ZNetScene scene, ObjectDB db)
    {
        foreach (ItemRow row in rows)
        {
            // Skipping names already in the scene means extra tables, such as the SevenPowers one,
            // never add a second prefab for an item that the main list or an earlier call already
            // built.
            if (scene.GetPrefab(row.Name) != null) continue;
            GameObject item = ItemPrefab(row, parent);
            scene.m_prefabs.Add(item);
            db.m_items.Add(item);
        }
    }

    /// <summary>A humanoid leaves a ragdoll ("NAME_ragdoll") through its death effects.</summary>
    private static void Die(Character character, ZNetScene scene, Transform parent)
    {
        GameObject ragdoll = Networked(character.gameObject.name + "_ragdoll", parent);
        ragdoll.AddComponent<Rigidbody>();
        ragdoll.AddComponent<Ragdoll>().m_ttl = 8f;
        scene.m_prefabs.Add(ragdoll);
        // The death effects are replaced by this single ragdoll entry, so a humanoid's death
        // spawns only its "NAME_ragdoll".
        character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
    }

    private static GameObject Plain(string name, Transform parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go;
    }

    private static GameObject Networked(string name, Transform parent)
    {
        GameObject go = Plain(name, parent);
        go.AddComponent<ZNetView>();
        return go;
    }

    private static void Body(GameObject go)
    {
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        visual.AddComponent<Animator>();
        new GameObject("body").transform.SetParent(visual.transform, false);
    }

    private static GameObject PlayerPrefab(Transform parent)
    {
        GameObject go = Networked("Player", parent);
        Body(go);
        go.GetComponentInChildren<Animator>(true).runtimeAnimatorController = new RuntimeAnimatorController();
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_health = 25f;
        go.AddComponent<VisEquipment>();
        go.AddComponent<FootStep>();
        return go;
    }

    private static GameObject CreaturePrefab(string name, Character.Faction faction, float health, bool humanoid, Transform parent)
    {
        GameObject go = Networked(name, parent);
        Body(go);
        bool fights = Attacks.TryGetValue(name, out float attack);
        Character character = humanoid || fights ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = "$enemy_" + name.ToLowerInvariant();
        character.m_faction = faction;
        character.m_health = health;
        if (fights) ((Humanoid)character).m_unarmedWeapon = AttackPrefab(name, attack, parent);
        if (humanoid) go.AddComponent<VisEquipment>();
        go.AddComponent<MonsterAI>();
        go.AddComponent<CharacterDrop>();
        go.AddComponent<FootStep>();
        return go;
    }

    /// <summary>A creature's own attack ("NAME_attack"), the weapon of its empty hands.</summary>
    private static ItemDrop AttackPrefab(string creature, float damage, Transform parent)
    {
        ItemDrop attack = Plain(creature + "_attack", parent).AddComponent<ItemDrop>();
        attack.m_itemData.m_shared.m_name = creature + "_attack";
        attack.m_itemData.m_shared.m_damages.m_slash = damage;
        attack.m_itemData.m_shared.m_attack.m_attackAnimation = "attack";
        return attack;
    }

    private static GameObject ItemPrefab(ItemRow row, Transform parent)
    {
        GameObject go = Networked(row.Name, parent);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<Rigidbody>();
        // Each item is a bare object with a default one-unit box collider and no mesh, unlike the
        // game's modelled items.
        go.AddComponent<BoxCollider>();
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = "$item_" + row.Name.ToLowerInvariant();
        shared.m_itemType = row.Type;
        shared.m_maxStackSize = row.Stack;
        shared.m_skillType = row.Skill;
        // Every weapon's and ammo's damage is set as slash, so a club, mace, spear or arrow cuts
        // here, whereas in the game these deal blunt or pierce damage.
        shared.m_damages.m_slash = row.Damage;
        if (row.Type == ItemDrop.ItemData.ItemType.Shield) shared.m_blockPower = row.Armor; else shared.m_armor = row.Armor;
        shared.m_value = row.Value;
        shared.m_useDurability = row.Stack == 1 && row.Type != ItemDrop.ItemData.ItemType.Utility;
        // A bow shoots arrows and a crossbow bolts, each ammo flying as the bow projectile.
        if (row.Type == ItemDrop.ItemData.ItemType.Bow || row.Type == ItemDrop.ItemData.ItemType.Ammo) shared.m_ammoType = row.Skill == Skills.SkillType.Crossbows ? "$ammo_bolts" : "$ammo_arrows";
        if (row.Type == ItemDrop.ItemData.ItemType.Ammo) shared.m_attack.m_attackProjectile = ZNetScene.instance.GetPrefab("bow_projectile");
        // A creature holding a bow or crossbow shoots from afar, as far as its AI's attack range.
        if (row.Type == ItemDrop.ItemData.ItemType.Bow) { shared.m_attack.m_attackType = Attack.AttackType.Projectile; shared.m_attack.m_bowDraw = row.Skill == Skills.SkillType.Bows; shared.m_aiAttackRange = shared.m_attack.m_attackRange = 20f; }
        drop.m_itemData.m_dropPrefab = go;
        return go;
    }

    private static GameObject PiecePrefab(string name, Transform parent)
    {
        GameObject go = Networked(name, parent);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<BoxCollider>();
        go.AddComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
        return go;
    }
}
