// Stand-in for the game's items and effects (ItemDrop and its data, Inventory, ObjectDB, SEMan, StatusEffect, EffectList, Projectile, Container): lookups, stacks and timed status effects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24 }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_aiAttackRange = 2f;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_armor;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public StatusEffect m_equipStatusEffect;
            public PieceTable m_buildPieces;
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public bool m_cheated;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Consumable && m_shared.m_itemType != ItemType.Trophy && m_shared.m_itemType != ItemType.Misc;
            public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetArmor() => m_shared.m_armor;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public float GetMaxDurability() => m_shared.m_maxDurability;
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // An instance's drop prefab is the prefab it came from, never the instance itself (Instantiate remaps that reference).
        if ((m_itemData.m_dropPrefab == null || m_itemData.m_dropPrefab == gameObject) && ZNetScene.instance != null) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
        if (m_nview != null && m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt("stack", m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
        m_nview.GetZDO().Set("stack", m_itemData.m_stack);
    }

    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";
    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    /// <summary>Picking up moves the stack into the user's inventory and removes the dropped item.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || character == null) return false;
        if (!character.GetInventory().AddItem(m_itemData)) return false;
        character.m_pickupEffects.Create(transform.position, Quaternion.identity);
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        if (drop.m_nview != null && drop.m_nview.IsValid()) drop.m_nview.GetZDO().Set("stack", drop.m_itemData.m_stack);
        return drop;
    }
}

public partial class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The background sprite argument is ignored in this stub, unlike the game's Inventory, which
    /// stores it for its inventory window.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory)
        {
            if (left <= 0) break;
            if (slot.m_shared.m_name != item.m_shared.m_name || slot.m_quality != item.m_quality || slot.m_stack >= slot.m_shared.m_maxStackSize) continue;
            int moved = Math.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
            slot.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            Vector2i pos = FindEmptySlot(true);
            if (pos.x < 0) { Changed(); return false; }
            // An item that goes whole into one new slot is itself the slot's item, as in the game (so it stays the one equipped).
            ItemDrop.ItemData copy = left == item.m_stack && left <= Math.Max(1, item.m_shared.m_maxStackSize) ? item : item.Clone();
            copy.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            copy.m_gridPos = pos;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    internal Vector2i FindEmptySlot(bool topFirst)
    {
        for (int row = 0; row < m_height; row++)
            for (int x = 0, y = topFirst ? row : m_height - 1 - row; x < m_width; x++)
                if (!m_inventory.Any(i => i.m_gridPos.x == x && i.m_gridPos.y == y)) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed();
        return removed;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory) if (name == null || item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name) => m_inventory.Any(i => i.m_shared.m_name == name);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    private void Changed() => m_onChanged?.Invoke();
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out GameObject item) && item != null) return item;
        return m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se != null && se.NameHash() == nameHash);
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected Character m_character;
    protected float m_time;
    private int m_nameHash;

    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public StatusEffect Clone() => Instantiate(this);
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public float GetRemaningTime() => m_ttl - m_time;
    public float GetDuration() => m_time;
    public virtual void OnDamaged(HitData hit, Character attacker) { }
    public virtual void Stop() { }
}

public partial class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();

    private readonly Character m_character;
    private readonly ZNetView m_nview;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview) { m_character = character; m_nview = nview; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(se => se.NameHash() == nameHash);
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime) existing.Setup(m_character);
            return existing;
        }
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return template == null ? null : AddStatusEffect(template, resetTime);
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime) existing.Setup(m_character);
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        se.Stop();
        m_statusEffects.Remove(se);
        return true;
    }

    public void Update(ZDO zdo, float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) { se.Stop(); m_statusEffects.Remove(se); }
        }
    }

    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray()) se.OnDamaged(hit, attacker);
    }
}

[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() => m_effectPrefabs != null && m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null);

    /// <summary>
    /// The variant and zdoid arguments are ignored in this stub, so every enabled effect with a
    /// prefab is spawned, unlike the game, which skips effects whose variant does not match the
    /// variant asked for.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID zdoid = default(ZDOID))
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs ?? new EffectData[0])
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            created.Add(go);
        }
        return created.ToArray();
    }
}

public partial class Projectile : MonoBehaviour
{
    public float m_ttl = 4f;
    public float m_gravity;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_originalHitData;
    private ItemDrop.ItemData m_weapon;

    /// <summary>
    /// The hitNoise and ammo arguments are dropped in this stub, unlike the game's Projectile,
    /// which keeps both for use when it hits.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
    }

    public Vector3 GetVelocity() => m_vel;

    /// <summary>Flies along its velocity; the first thing in its path (not its owner) takes the hit.</summary>
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * m_gravity * dt;
        if (FindHit(m_vel * dt, out RaycastHit hit)) { transform.position = hit.point; OnHit(hit.collider, hit.point, false, hit.normal); return; }
        transform.position += m_vel * dt;
        m_ttl -= dt;
        if (m_ttl <= 0f) Destroy(gameObject);
    }
}

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);
    public Inventory GetInventory() => m_inventory;
    public string GetHoverText() => GetHoverName() + "\n[E] Open";
    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>Opening asks the container (this machine owns it) to open in the player's inventory window.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        RPC_RequestOpen(ZNet.GetUID(), player.GetPlayerID());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
