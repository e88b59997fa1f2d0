// Stand-in for the game's members that the ArmorMk part uses (armor stands and their visual slots, the utility and hand-item visuals, camera distances, the forge materials and ice staff it clones, the player's skinned body it fits the armor onto, the forge's extensions and crafting at a station): plain.
using System.Collections.Generic;
using UnityEngine;

public partial class ArmorStand : MonoBehaviour, Interactable, Hoverable
{
    public partial class ArmorStandSlot
    {
        public ItemDrop.ItemData m_item;
        public string m_visualName = "";
        public int m_visualHash;
    }

    public string m_name = "$piece_armorstand";
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public VisEquipment m_visEquipment;

    private void Awake()
    {
        if (m_visEquipment == null) m_visEquipment = GetComponentInChildren<VisEquipment>();
    }

    /// <summary>The item goes from the user's inventory onto the first free slot.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item == null || item.m_dropPrefab == null) return false;
        for (int i = 0; i < m_slots.Count; i++)
        {
            if (m_slots[i].m_item != null) continue;
            if (user != null) { if (user.IsItemEquiped(item)) user.UnequipItem(item); user.GetInventory().RemoveItem(item); }
            m_slots[i].m_item = item;
            SetVisualItem(i, item.m_dropPrefab.name, item.m_variant);
            return true;
        }
        return false;
    }

    /// <summary>Use takes the last placed item back into the user's inventory.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        for (int i = m_slots.Count - 1; i >= 0; i--)
        {
            if (m_slots[i].m_item == null) continue;
            if (user != null) user.GetInventory().AddItem(m_slots[i].m_item);
            m_slots[i].m_item = null;
            SetVisualItem(i, "", 0);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The variant argument is ignored here, and no model is shown on the stand's VisEquipment. The
    /// game's armor stand stores the variant with the slot so that the placed item keeps its style.
    /// This stub only records the name and its stable hash, and uses hash 0 for an empty name.
    /// </summary>
    private void SetVisualItem(int index, string itemName, int variant)
    {
        m_slots[index].m_visualName = itemName;
        m_slots[index].m_visualHash = string.IsNullOrEmpty(itemName) ? 0 : itemName.GetStableHashCode();
    }

    public string GetHoverText() => Localization.instance.Localize(m_name);
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

public partial class VisEquipment
{
    private string m_utilityItem = "";
}

/// <summary>Using a crafting station opens the crafting window.</summary>
public partial class CraftingStation : Interactable
{
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A piece that raises the level of a station of its kind within its distance.</summary>
public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public partial class Piece
{
    public partial class Requirement
    {
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

/// <summary>Crafting: a station of the recipe's kind and level within reach, and the resources in the inventory.</summary>
public partial class Player
{
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        // The discover argument is ignored here: resources are always checked by counting them in
        // the inventory. In the game, discover makes the check ask whether the player already
        // knows the materials, rather than whether there are enough of them to craft.
        CraftingStation station = recipe.m_craftingStation == null ? null : CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, transform.position);
        if (recipe.m_craftingStation != null && (station == null || station.GetLevel() < recipe.GetRequiredStationLevel(qualityLevel))) return false;
        foreach (Piece.Requirement requirement in recipe.m_resources)
            if (requirement.m_resItem != null && m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement requirement in requirements)
            if (requirement.m_resItem != null) m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(qualityLevel));
    }
}

public static partial class VanillaPrefabs
{
    private static readonly ItemRow[] ArmorMkItems =
    {
        new ItemRow("BlackMetal", ItemDrop.ItemData.ItemType.Material, 30),
        new ItemRow("Iron", ItemDrop.ItemData.ItemType.Material, 30),
        new ItemRow("Crystal", ItemDrop.ItemData.ItemType.Material, 50),
        new ItemRow("SurtlingCore", ItemDrop.ItemData.ItemType.Material, 20),
        new ItemRow("StaffIceShards", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.ElementalMagic, 30f),
    };

    /// <summary>The prefabs of the ArmorMk jobs: the forge's Mk materials, the ice staff the cannon is cloned from, the
    /// forge, and an armor stand with four slots. Call after Register, before world start.</summary>
    public static void RegisterArmorMk(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_ArmorMk");
        root.SetActive(false);
        AddItems(ArmorMkItems, root.transform, scene, db);
        if (scene.GetPrefab("forge") == null)
        {
            GameObject forge = PiecePrefab("forge", root.transform);
            forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
            scene.m_prefabs.Add(forge);
        }
        // The forge's two extensions, which raise it to level 3.
        foreach (string name in new[] { "forge_ext1", "forge_ext2" })
            if (scene.GetPrefab(name) == null)
            {
                GameObject extension = PiecePrefab(name, root.transform);
                extension.AddComponent<StationExtension>().m_craftingStation = scene.GetPrefab("forge").GetComponent<CraftingStation>();
                scene.m_prefabs.Add(extension);
            }
        GameObject player = scene.GetPrefab("Player");
        if (player != null && player.GetComponent<VisEquipment>().m_bodyModel == null) PlayerBody(player);
        GameObject tower = scene.GetPrefab("ShieldIronTower");
        if (tower != null && tower.transform.Find("attach") == null) TowerShieldModel(tower.transform);
        if (scene.GetPrefab("ArmorStand") == null)
        {
            GameObject stand = PiecePrefab("ArmorStand", root.transform);
            var body = new GameObject("body");
            body.transform.SetParent(stand.transform, false);
            ArmorStand armorStand = stand.AddComponent<ArmorStand>();
            armorStand.m_visEquipment = body.AddComponent<VisEquipment>();
            for (int i = 0; i < 4; i++) armorStand.m_slots.Add(new ArmorStand.ArmorStandSlot());
            scene.m_prefabs.Add(stand);
        }
    }

    /// <summary>The player's skinned body on a humanoid skeleton (Visual/Armature/Hips ...), its bones known to the animator.</summary>
    private static void PlayerBody(GameObject player)
    {
        Transform visual = player.transform.Find("Visual");
        var bones = new List<Transform>();
        Animator animator = visual.GetComponent<Animator>();
        Transform Bone(string name, Transform parent, Vector3 at, HumanBodyBones human)
        {
            var bone = new GameObject(name).transform;
            bone.SetParent(parent, false);
            bone.position = visual.position + at;
            bones.Add(bone);
            animator.SetBoneTransform(human, bone);
            return bone;
        }
        var armature = new GameObject("Armature").transform;
        armature.SetParent(visual, false);
        Transform hips = Bone("Hips", armature, new Vector3(0f, 0.95f, 0f), HumanBodyBones.Hips);
        Transform spine = Bone("Spine", hips, new Vector3(0f, 1.2f, 0f), HumanBodyBones.Spine);
        Bone("Head", spine, new Vector3(0f, 1.65f, 0f), HumanBodyBones.Head);
        Transform arm = Bone("RightArm", spine, new Vector3(0.2f, 1.45f, 0f), HumanBodyBones.RightUpperArm);
        Transform forearm = Bone("RightForeArm", arm, new Vector3(0.45f, 1.45f, 0f), HumanBodyBones.RightLowerArm);
        Bone("RightHand", forearm, new Vector3(0.7f, 1.45f, 0f), HumanBodyBones.RightHand);
        Bone("LeftFoot", Bone("LeftUpLeg", hips, new Vector3(-0.1f, 0.9f, 0f), HumanBodyBones.LeftUpperLeg), new Vector3(-0.1f, 0.05f, 0f), HumanBodyBones.LeftFoot);
        Bone("RightFoot", Bone("RightUpLeg", hips, new Vector3(0.1f, 0.9f, 0f), HumanBodyBones.RightUpperLeg), new Vector3(0.1f, 0.05f, 0f), HumanBodyBones.RightFoot);
        GameObject body = visual.Find("body").gameObject;
        var skin = body.AddComponent<SkinnedMeshRenderer>();
        var bind = new Matrix4x4[bones.Count];
        for (int i = 0; i < bones.Count; i++) bind[i] = bones[i].worldToLocalMatrix * body.transform.localToWorldMatrix;
        skin.sharedMesh = new Mesh { name = "body", vertices = new[] { Vector3.zero, Vector3.up * 1.8f, Vector3.right * 0.3f }, triangles = new[] { 0, 1, 2 }, bindposes = bind };
        skin.sharedMesh.RecalculateBounds();
        skin.bones = bones.ToArray();
        skin.rootBone = hips;
        skin.sharedMaterial = new Material(Shader.Find("Custom/Player")) { name = "PlayerMaterial" };
        player.GetComponent<VisEquipment>().m_bodyModel = skin;
    }

    /// <summary>The tower shield's board (0.8 x 1.2 x 0.05 m) under "attach", with a metallic material.</summary>
    private static void TowerShieldModel(Transform shield)
    {
        var attach = new GameObject("attach");
        attach.transform.SetParent(shield, false);
        var board = new GameObject("shield_iron_tower");
        board.transform.SetParent(attach.transform, false);
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? -0.4f : 0.4f, (i & 2) == 0 ? 0f : 1.2f, (i & 4) == 0 ? 0f : 0.05f);
        var mesh = new Mesh { name = "shield_iron_tower", vertices = corners, triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6 } };
        mesh.RecalculateBounds();
        board.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = new Material(Shader.Find("Custom/Creature")) { name = "shield_iron_tower" };
        material.SetTexture("_MetallicGlossMap", new Texture2D(4, 4));
        board.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
}

public partial class VisEquipment
{
    private GameObject m_leftItemInstance;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_movementModifier;
            public float m_armorPerLevel;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
        }
    }
}

public partial class GameCamera
{
    public Vector3 m_3rdOffset = new Vector3(0f, 1f, 0f);
    public Vector3 m_3rdCombatOffset = new Vector3(0f, 1f, 0f);
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    private float m_distance = 4f;
}
