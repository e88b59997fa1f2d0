// Stand-in for the game's members that the Magic part calls and patches (Eitr use and regen, status-effect modifiers, item use, projectile hits, resource damage RPCs, terrain paint, animals' procreation, crops, beds and cover, runestones, drop tables, the crafting window, the fermenter, a tameable's saddle): plain, single-player.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean }

    public HitType m_hitType;
    public float m_healthReturn;
    public float m_eitrAdd;
    public short m_weakSpot = -1;
    public Collider m_hitCollider;

    [Serializable]
    public partial struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public partial struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        public void Apply(List<DamageModPair> modifiers)
        {
            foreach (DamageModPair pair in modifiers)
            {
                switch (pair.m_type)
                {
                    case DamageType.Blunt: m_blunt = pair.m_modifier; break;
                    case DamageType.Slash: m_slash = pair.m_modifier; break;
                    case DamageType.Pierce: m_pierce = pair.m_modifier; break;
                    case DamageType.Chop: m_chop = pair.m_modifier; break;
                    case DamageType.Pickaxe: m_pickaxe = pair.m_modifier; break;
                    case DamageType.Fire: m_fire = pair.m_modifier; break;
                    case DamageType.Frost: m_frost = pair.m_modifier; break;
                    case DamageType.Lightning: m_lightning = pair.m_modifier; break;
                    case DamageType.Poison: m_poison = pair.m_modifier; break;
                    case DamageType.Spirit: m_spirit = pair.m_modifier; break;
                }
            }
        }
    }
}

public partial class StatusEffect
{
    public virtual void SetLevel(int itemLevel, float skillLevel) { }
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.CeilToInt(GetRemaningTime()).ToString() : "";
    public virtual string GetTooltipString() => m_tooltip;
    public virtual bool CanAdd(Character character) => true;
    public virtual void ResetTime() => m_time = 0f;
    public virtual void SetAttacker(Character attacker) { }
    public virtual void OnDestroy() { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyJump(Vector3 baseJump, ref Vector3 jump) { }
    public virtual void ModifyWalkVelocity(ref Vector3 vel) { }
    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
}

public partial class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();
    public static readonly int s_statusEffectFreezing = "Freezing".GetStableHashCode();
    public static readonly int s_statusEffectFrost = "Frost".GetStableHashCode();

    /// <summary>Adds the effect and hands it the item and skill level, as the game does.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime, int itemLevel, float skillLevel, int voiceIndex = -1)
    {
        StatusEffect se = AddStatusEffect(nameHash, resetTime);
        if (se != null) se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel, int voiceIndex = -1)
    {
        StatusEffect se = AddStatusEffect(statusEffect, resetTime);
        if (se != null) se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public void ApplyDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref mods);
    }

    public void ModifyEitrRegen(ref float eitrRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyEitrRegen(ref eitrRegen);
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, m_character, dir);
    }

    public void ApplyStatusEffectJumpMods(ref Vector3 jump)
    {
        Vector3 baseJump = jump;
        foreach (StatusEffect se in m_statusEffects) se.ModifyJump(baseJump, ref jump);
    }

    public void ModifyWalkVelocity(ref Vector3 vel)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyWalkVelocity(ref vel);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
    }

    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttack(skill, ref hitData);
    }
}

public partial class Character
{
    public HitData.DamageModifiers m_damageModifiers;
    public bool m_aiSkipTarget;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public bool m_flying;
    public float m_flySlowSpeed = 5f;
    public float m_flyFastSpeed = 12f;
    public EffectList m_flyingContinuousEffect = new EffectList();
    public EffectList m_waterEffects = new EffectList();
    public bool m_tolerateWater = true;
    public bool m_tolerateSmoke = true;
    protected Vector3 m_pushForce;
    private float m_noise;

    /// <summary>The game's fixed step of a character that this machine owns: its motion (walking, jumping or flying).</summary>
    public void CustomFixedUpdate(float dt) => UpdateMotion(dt);
    public void UpdateRotation(float turnSpeed, float dt) { }
    public void AddRootMotion(ref Vector3 vel) { }

    public Character.Faction GetFaction() => m_faction;
    public float GetHeight() { CapsuleCollider capsule = GetComponent<CapsuleCollider>(); return capsule != null ? capsule.height : 2f; }
    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    public GameObject GetVisual() { Transform visual = transform.Find("Visual"); return visual != null ? visual.gameObject : gameObject; }
    public ZSyncAnimation GetZAnim() => m_zanim;
    public virtual bool IsAttached() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool IsTeleporting() => false;
    public bool IsFlying() => m_flying;
    public bool IsKnockedBack() => false;
    public bool IsTamed(float distance) => IsTamed();
    public void SetTamed(bool tamed) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed); }
    public void SetLevel(int level) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("level", level); SetupMaxHealth(); }

    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("max_health", health);
        if (GetHealth() > health) SetHealth(health);
    }

    public void Heal(float hp, bool showText = true)
    {
        if (hp <= 0f || IsDead()) return;
        SetHealth(Mathf.Min(GetHealth() + hp, GetMaxHealth()));
    }

    public HitData.DamageModifiers GetDamageModifiers(WeakSpot weakspot = null)
    {
        HitData.DamageModifiers mods = m_damageModifiers;
        m_seman?.ApplyDamageMods(ref mods);
        return mods;
    }

    public void Stagger(Vector3 forceDirection) => m_staggerTimer = 1f;
    public void ApplyPushback(Vector3 dir, float pushForce) => m_pushForce += dir.normalized * pushForce;

    /// <summary>A pushback carries the body along the ground at a tenth of its force in m/s, fading out within a second
    /// or so (a push of 240 moves it about 6 m).</summary>
    private Vector3 PushStep(float dt)
    {
        Vector3 step = new Vector3(m_pushForce.x, 0f, m_pushForce.z) * (0.1f * dt);
        m_pushForce = m_pushForce.sqrMagnitude < 0.01f ? Vector3.zero : m_pushForce * Mathf.Exp(-4f * dt);
        return step;
    }
    public void ApplyPushback(HitData hit) { if (hit.m_pushForce > 0f) ApplyPushback(hit.m_dir, hit.m_pushForce); }

    /// <summary>Frost in a hit chills the target: the game's Frost status effect.</summary>
    public void AddFrostDamage(float damage, short itemLevel)
    {
        if (m_seman != null && ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectFrost) != null)
            m_seman.AddStatusEffect(SEMan.s_statusEffectFrost, true, itemLevel, 0f);
    }

    protected virtual void Start() { }
    public virtual string GetHoverText() => GetHoverName();
    /// <summary>Flying: the body's velocity eases toward the move direction at the fly speed (fast when running).</summary>
    public void UpdateFlying(float dt)
    {
        if (m_body == null) return;
        Vector3 target = m_moveDir * (m_run ? m_flyFastSpeed : m_flySlowSpeed);
        m_body.velocity = Vector3.Lerp(m_body.velocity, target, Mathf.Clamp01(dt * 10f));
    }

    /// <summary>The physics step of a flying body: it moves by its velocity and stops on the ground, and it is airborne
    /// above it (so it falls from there when the flight ends).</summary>
    private void FlyStep(float dt)
    {
        if (m_body == null) return;
        Vector3 position = transform.position + m_body.velocity * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
        if (position.y < ground) { position.y = ground; m_body.velocity = new Vector3(m_body.velocity.x, 0f, m_body.velocity.z); }
        transform.position = position;
        m_groundHeight = ground;
        m_airborne = position.y > ground + 0.05f;
    }
    public void StopMovementXZ() { m_moveDir = Vector3.zero; m_pushForce = Vector3.zero; }
    public void AddNoise(float range) => m_noise = Mathf.Max(m_noise, range);
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public partial class WeakSpot : MonoBehaviour { }

public partial class Humanoid
{
    /// <summary>Consumes or equips an item, as the game's inventory use does: a player eats a food (refused when it can't),
    /// and a consumable's status effect (a mead's) starts.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.IsEquipable()) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); return; }
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return;
        if (this is Player player && item.m_shared.m_food + item.m_shared.m_foodStamina + item.m_shared.m_foodEitr > 0f && !player.EatFood(item)) return;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveOneItem(item);
    }

    public void UpdateAttack(float dt) { }

    [Serializable]
    public partial class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    [Serializable]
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

    public VisEquipment GetVisEquipment() => m_visEquipment;
}

public partial class Inventory
{
    public bool RemoveOneItem(ItemDrop.ItemData item) => RemoveItem(item, 1);
    public float GetTotalWeight() => m_inventory.Sum(item => item.m_shared.m_weight * item.m_stack);
}

public partial class Player
{
    public void Start() { }

    public void UseEitr(float v)
    {
        if (v == 0f) return;
        m_eitr = Mathf.Clamp(m_eitr - v, 0f, Mathf.Max(m_eitr, m_maxEitr));
        m_eitrRegenTimer = 0f;
    }

    /// <summary>The controls of one frame: the move direction and run, an attack (primary or secondary), the held block and a jump.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        // Crouch, auto-run, dodge and the held-attack inputs are ignored here, while the game acts
        // on each of them.
        SetMoveDir(movedir);
        SetRun(run);
        m_blocking = blockHold;
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
        if (jump) Jump();
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public bool AlwaysRotateCamera() => false;

    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    private float m_staminaRegenTimer;
    public float m_eiterRegen = 5f;
    public float m_eitrRegenDelay = 2f;
    private float m_eitrRegenTimer;
    private float m_foodRegenTimer;
    public EffectList m_skillLevelupEffects = new EffectList();
    private int m_playerModel;

    public void AddEitr(float v) => m_eitr = Mathf.Min(m_eitr + v, m_maxEitr);
    public bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public void AddStamina(float v) => m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina);
    public void FaceLookDirection() { Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z); if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look.normalized); }
    public Vector3 GetMoveDir() => m_moveDir;
    public int GetPlayerModel() => m_playerModel;
    public bool IsSneaking() => IsCrouching();
    public void OnNearFire(Vector3 point) { }
    public void StopEmote() { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_emote, ""); }
    public bool InEmote() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetString(ZDOVars.s_emote, "").Length > 0;

    /// <summary>The game's fixed step for a player: character motion, then food and Eitr.</summary>
    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        UpdateFood(dt);
        UpdateStats(dt);
    }

    /// <summary>A food joins the eaten ones for its burn time: three at most, and not the same food twice.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        // This stub refuses any second helping of the same food. The game lets a food be eaten
        // again once its remaining time runs low. The limit of three matches the game.
        if (m_foods.Count >= 3 || m_foods.Any(food => food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name))
        {
            Message(MessageHud.MessageType.Center, "You can't eat more");
            return false;
        }
        m_foods.Add(new Food { m_item = item.Clone(), m_time = item.m_shared.m_foodBurnTime });
        return true;
    }

    /// <summary>The eaten foods burn down and go when their time is out; max health, stamina and Eitr are the base plus
    /// what the foods left give. Every 10 s the foods' health regen heals the player, times the status effects' modifier.</summary>
    private void UpdateFood(float dt)
    {
        foreach (Food food in m_foods) food.m_time -= dt;
        m_foods.RemoveAll(food => food.m_time <= 0f);
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        if (m_stamina > m_maxStamina) m_stamina = m_maxStamina;
        m_maxEitr = eitr;
        if (m_eitr > m_maxEitr) m_eitr = m_maxEitr;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = m_foods.Sum(food => food.m_item != null ? food.m_item.m_shared.m_foodRegen : 0f);
        if (regen <= 0f) return;
        float multiplier = 1f;
        m_seman?.ModifyHealthRegen(ref multiplier);
        Heal(regen * multiplier);
    }

    /// <summary>Stamina and Eitr each come back at their regen rate once none was used for their regen delay.</summary>
    private void UpdateStats(float dt)
    {
        m_staminaRegenTimer += dt;
        if (m_stamina < m_maxStamina && m_staminaRegenTimer >= m_staminaRegenDelay)
        {
            float staminaMultiplier = 1f;
            m_seman?.ModifyStaminaRegen(ref staminaMultiplier);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * staminaMultiplier * dt);
        }
        m_eitrRegenTimer += dt;
        if (m_eitr >= m_maxEitr || m_eitrRegenTimer < m_eitrRegenDelay) return;
        float multiplier = 1f;
        m_seman?.ModifyEitrRegen(ref multiplier);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * multiplier * dt);
    }

    /// <summary>Base health and stamina, plus what the eaten foods give; Eitr comes from foods only.</summary>
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = 25f;
        stamina = 50f;
        eitr = 0f;
        foreach (Food food in m_foods)
        {
            if (food.m_item == null) continue;
            // Here each food counts at its full value until it expires. The game instead lowers a
            // food's health, stamina and Eitr as its burn time runs out.
            hp += food.m_item.m_shared.m_food;
            stamina += food.m_item.m_shared.m_foodStamina;
            eitr += food.m_item.m_shared.m_foodEitr;
        }
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills != null) m_skills.RaiseSkill(skill, value);
    }
}

public partial class Skills
{
    /// <summary>Each raise adds a tenth of its value to the skill level, up to 100.</summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        // Here the level rises by a tenth of the factor at once. The game instead builds up
        // progress toward the next whole level, and each level costs more than the one before.
        m_levels[skillType] = Mathf.Min(100f, GetSkillLevel(skillType) + factor * 0.1f);
    }
}

public partial class BaseAI
{
    public void MoveTowards(Vector3 dir, bool run) { }

    /// <summary>
    /// Both checks here go by distance alone and ignore the view angle, the alerted state and
    /// anything blocking the line of sight. The game's checks take all of these into account.
    /// </summary>
    public static bool CanSenseTarget(Transform me, Vector3 eyePoint, float hearRange, float viewRange, float viewAngle, bool alerted, bool passiveAggresive, Character target, bool includePlayers, bool includeTamed)
        => target != null && Vector3.Distance(eyePoint, target.transform.position) <= Mathf.Max(hearRange, viewRange);

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool passiveAggresive, Character target)
        => target != null && Vector3.Distance(eyePoint, target.transform.position) <= viewRange;
}

public partial class MonsterAI
{
    private GameObject m_follow;

    private bool UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = CanHearTarget(m_targetCreature);
        canSeeTarget = CanSeeTarget(m_targetCreature);
        return m_targetCreature != null;
    }

    public GameObject GetFollowTarget() => m_follow;
    public void SetFollowTarget(GameObject go) => m_follow = go;
}

public partial class WearNTear
{
    public float m_snowBuildup;

    public void Damage(HitData hit) { }
    public void ChangeSnow(float amount) => m_snowBuildup = Mathf.Clamp01(m_snowBuildup + amount);
    public void UpdateSnowVisual() { }
    private void ClearCachedSupport() { }
}

public partial class Projectile
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public bool m_blockable;
    public EffectList m_hitEffects = new EffectList();
    public float m_rayRadius;
    public float m_rotateVisual;
    public float m_rotateVisualY;
    public float m_rotateVisualZ;
    public GameObject m_spawnOnHit;
    public bool m_spawnOnTtl;
    public string m_statusEffect = "";
    public GameObject m_visual;
    private bool m_didHit;

    /// <summary>The nearest collider along the step that is neither the owner's nor an item on the ground.</summary>
    private bool FindHit(Vector3 step, out RaycastHit found)
    {
        found = default;
        float length = step.magnitude;
        if (length < 1e-5f) return false;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "character_noenv", "hitbox", "vehicle");
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position, step / length, length + m_rayRadius, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.transform.IsChildOf(transform) || (m_owner != null && hit.collider.GetComponentInParent<Character>() == m_owner)) continue;
            found = hit;
            return true;
        }
        return false;
    }

    /// <summary>A hit: the hit data goes to what was struck, or to everything within the area of effect (not the owner);
    /// then the hit effects and the spawn-on-hit, and the projectile is gone.</summary>
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        HitData hit = m_originalHitData != null ? m_originalHitData.Clone() : new HitData { m_damage = m_damage };
        hit.m_point = hitPoint;
        hit.m_dir = m_vel.sqrMagnitude > 0f ? m_vel.normalized : transform.forward;
        hit.m_hitCollider = collider;
        if (!string.IsNullOrEmpty(m_statusEffect) && hit.m_statusEffectHash == 0) hit.m_statusEffectHash = m_statusEffect.GetStableHashCode();
        var struck = new HashSet<IDestructible>();
        if (m_aoe > 0f)
        {
            foreach (Collider near in Physics.OverlapSphere(hitPoint, m_aoe))
                if (near.GetComponentInParent<IDestructible>() is IDestructible target && !ReferenceEquals(target, m_owner)) struck.Add(target);
        }
        else if (collider != null && collider.GetComponentInParent<IDestructible>() is IDestructible target && !ReferenceEquals(target, m_owner)) struck.Add(target);
        foreach (IDestructible target in struck) target.Damage(hit.Clone());
        m_hitEffects.Create(hitPoint, Quaternion.identity);
        if (m_spawnOnHit != null) Instantiate(m_spawnOnHit, hitPoint, Quaternion.identity);
        ZNetView view = GetComponent<ZNetView>();
        if (ZNetScene.instance != null && view != null && view.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class Destructible
{
    public HitData.DamageModifiers m_damages;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public int m_minToolTier;
    public Action m_onDamaged;
    public Action m_onDestroyed;

    public void RPC_Damage(long sender, HitData hit) => Damage(hit);
}

public partial class TreeBase
{
    public void Damage(HitData hit) { }
    public void RPC_Damage(long sender, HitData hit) { }
}

public partial class TreeLog
{
    public void RPC_Damage(long sender, HitData hit) { }
}

public partial class MineRock
{
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) { }
}

public partial class MineRock5
{
    public HitData.DamageModifiers m_damageModifiers;

    public void Damage(HitData hit) { }
    public void RPC_Damage(long sender, HitData hit) { }
}

public partial class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private Color[] m_paintMask;
    private bool[] m_modifiedPaint;

    private void Awake() => m_hmap = GetComponent<Heightmap>();
    private void Save(bool force) { }
}

public partial class Procreation : MonoBehaviour
{
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public GameObject m_offspring;
    public GameObject m_seperatePartner;
    public EffectList m_loveEffects = new EffectList();

    public bool ReadyForProcreation()
    {
        Character character = GetComponent<Character>();
        return character != null && character.IsTamed();
    }
}

public partial class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold }

    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    private Status m_status;

    public Status GetStatus() => m_status;
    /// <summary>
    /// Every plant counts as healthy in this stub. The game sets the status from the plant's biome,
    /// its free space, its sunlight and its temperature.
    /// </summary>
    public void UpdateHealth(double timeSincePlanted) => m_status = Status.Healthy;

    /// <summary>Replaces the plant with its first grown prefab.</summary>
    public GameObject Grow()
    {
        if (m_status != Status.Healthy || m_grownPrefabs.Length == 0) return null;
        // This stub always grows the first grown prefab, where the game picks one of them at
        // random.
        GameObject grown = Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        ZNetView view = GetComponent<ZNetView>();
        if (ZNetScene.instance != null && view != null && view.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return grown;
    }
}

public partial class Bed : MonoBehaviour
{
    /// <summary>
    /// A bed never counts as exposed here. The game lets a player sleep only when the bed has
    /// enough cover and is under a roof.
    /// </summary>
    private bool CheckExposure(Player human) => true;
}

public partial class Cover
{
    /// <summary>
    /// Every point here has no cover and no roof. The game casts rays around the point to measure
    /// both.
    /// </summary>
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        coverPercentage = 0f;
        underRoof = false;
    }

    public static bool IsUnderRoof(Vector3 startPos) => false;
}

/// <summary>A runestone is read with Use (its lore text is not kept here).</summary>
public partial class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_lore";

    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverText() => GetHoverName() + "\n[E] Read";
    public string GetHoverName() => Localization.instance.Localize(m_name);
}

[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    /// <summary>
    /// Both lists are always empty in this stub, so nothing ever drops. The game rolls the table's
    /// drops by chance, by count and by each drop's weight.
    /// </summary>
    public List<GameObject> GetDropList() => new List<GameObject>();
    public List<ItemDrop.ItemData> GetDropListItems() => new List<ItemDrop.ItemData>();
}

public partial class ImpactEffect : MonoBehaviour
{
    private void OnCollisionEnter(Collision collision) { }
}

public partial class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;

    public void SyncNow() { }
}

public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
}

public partial class ShieldDomeImageEffect : MonoBehaviour
{
    public partial struct ShieldDome
    {
        public Vector3 position;
        public float radius;
        public float fuelFactor;
        public float lastHitTime;
    }

    public Texture m_noiseTexture;
    public Texture m_curlNoiseTexture;
    public float m_noiseSize = 1f;
    public float m_curlSize = 1f;
    public float m_curlStrength = 1f;
    public float m_depthFadeDistance = 1f;
    public float m_drawDistance = 100f;
    public float m_edgeGlowDistance = 1f;
    public float m_normalBias = 0.1f;
    public float m_refractStrength = 1f;
    public float m_smoothing = 1f;
    public float m_surfaceDistance = 0.1f;
}

public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    private ItemDrop.ItemData m_ammoItem;
    public float m_attackEitr;
    public GameObject m_attackProjectile;
    public GameObject m_spawnOnHit;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();

    /// <summary>A bow or crossbow takes one ammo of its type from the inventory: the ammo worn, or else the first of its type,
    /// which is then worn. Without any the attack is refused with the game's message.</summary>
    private bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        string type = m_weapon.m_shared.m_ammoType;
        Inventory inventory = m_character.GetInventory();
        ammoItem = m_character.GetAmmoItem();
        if (ammoItem == null || ammoItem.m_shared.m_ammoType != type || !inventory.ContainsItem(ammoItem))
            ammoItem = inventory.GetAllItems().FirstOrDefault(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == type);
        if (ammoItem == null)
        {
            (m_character as Player)?.Message(MessageHud.MessageType.Center, "$msg_outof " + type);
            return false;
        }
        if (!m_character.IsItemEquiped(ammoItem)) m_character.EquipItem(ammoItem);
        inventory.RemoveItem(ammoItem, 1);
        return true;
    }

    /// <summary>The attack's projectiles (the ammo's own, or else the attack's) leave in front of the attacker along its aim,
    /// each within the attack's accuracy in degrees, carrying the weapon's and the ammo's damage as the attacker's status
    /// effects shape it.</summary>
    public void FireProjectileBurst()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack.m_attackProjectile != null ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (prefab == null || m_character == null) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 dir = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, m_projectileAccuracy), Vector3.Cross(aimDir, UnityEngine.Random.onUnitSphere)) * aimDir;
            HitData hit = WeaponHit(Vector3.zero, Vector3.zero, true);
            GameObject go = UnityEngine.Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            go.GetComponent<Projectile>()?.Setup(m_character, dir * m_projectileVel, m_attackHitNoise, hit, m_weapon, m_ammoItem);
        }
    }

    public void DoAreaAttack() { }

    /// <summary>The release of a projectile attack: its burst leaves.</summary>
    public void ProjectileAttackTriggered() => FireProjectileBurst();
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public partial class SharedData
        {
            public StatusEffect m_attackStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public bool m_canBeReparied = true;
            public bool m_destroyBroken = true;
            public float m_durabilityPerLevel = 50f;
            public float m_useDurabilityDrain = 1f;
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime = 1800f;
        }
    }
}

public partial class EffectList
{
    public partial class EffectData
    {
        public bool m_randomRotation;
    }
}

public partial class Recipe
{
    public bool m_noCraftOnlyUpgrade;
}

public partial class Container
{
    public bool IsInUse() => m_inUse;
    /// <summary>The container opens in the window of the player who asked.</summary>
    private void RPC_RequestOpen(long uid, long playerID)
    {
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerID) InventoryGui.instance?.Show(this);
    }
    private void RPC_RequestStack(long uid, long playerID) { }
    private void RPC_RequestTakeAll(long uid, long playerID) { }
}

public partial class AnimalAI
{
    protected override bool UpdateAI(float dt) => base.UpdateAI(dt);
}

public partial class InventoryGui
{
    private Recipe m_craftRecipe;

    /// <summary>Crafts the chosen recipe at quality 1 where the player has what it needs: its resources are taken, its item added.</summary>
    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || m_craftRecipe.m_item == null || !player.HaveRequirements(m_craftRecipe, false, 1)) return;
        if (!player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject, m_craftRecipe.m_amount)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
    }

    /// <summary>The crafting list while the window is open: a button for each recipe of a station within reach, and Craft.</summary>
    private void OnGUI()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null || ObjectDB.instance == null) return;
        DrawGrids(player);
        float y = 10f;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            if (recipe != null && recipe.m_enabled && recipe.m_item != null && recipe.m_craftingStation != null && CraftingStation.HaveBuildStationInRange(recipe.m_craftingStation.m_name, player.transform.position) != null
                && GUI.Button(new Rect(10f, y += 22f, 300f, 20f), Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name))) m_craftRecipe = recipe;
        if (m_craftRecipe != null && GUI.Button(new Rect(320f, 32f, 100f, 20f), "Craft")) DoCrafting(player);
    }
}

public partial class EnvMan
{
    private string m_forceEnv = "";

    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";
    public void ForceInstantEnvironmentSwitch() { }
}

public partial class Game
{
    public static float m_durabilityRate = 1f;
}

public partial class GameCamera
{
    private Camera m_camera;

    private void Start() => m_camera = GetComponent<Camera>() ?? Camera.main;
    public void AddShake(Vector3 point, float range, float strength, bool continous) { }
}

public partial class Heightmap
{
    public bool IsDistantLod => false;

    /// <summary>
    /// This stub gives the heightmap's single biome for any point. The game looks up the biome at
    /// the point itself, so one heightmap can cover more than one biome.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;
    public bool HaveBiome(Biome biome) => (m_biome & biome) != Biome.None;
    public float GetHeightOffset(Vector3 worldPos) => 0f;
    public Vector3 VertexMaskToWorld(int x, int y) => transform.position + new Vector3((x - m_width) * m_scale, 0f, (y - m_width) * m_scale);

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = GetComponent<TerrainComp>();
        return comp != null ? comp : gameObject.AddComponent<TerrainComp>();
    }
}

public partial class Hud
{
    public Animator m_eitrAnimator;

    /// <summary>The Eitr number, shown while the player has any Eitr at all.</summary>
    private void UpdateEitr(Player player, float dt) => m_eitrText.text = player.GetMaxEitr() > 0f ? Mathf.CeilToInt(player.GetEitr()).ToString() : "";
}

public partial class Piece
{
    private static readonly List<Piece> s_magicPieces = new List<Piece>();

    public static void GetAllPiecesInRadius(Vector3 p, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in FindObjectsByType<Piece>(FindObjectsSortMode.None))
            if (Vector3.Distance(piece.transform.position, p) < radius) pieces.Add(piece);
    }

    public long GetCreator()
    {
        ZNetView view = GetComponent<ZNetView>();
        return view != null && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

public partial class Sadle
{
    private float m_stamina = 100f;

    public float GetStamina() => m_stamina;
    private void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
}

public partial class Tameable
{
    /// <summary>A saddle is put on through the owner's AddSaddle: it is marked in the ZDO and shown, and a saddled creature keeps it when loaded again.</summary>
    private void Awake()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.Register("AddSaddle", RPC_AddSaddle);
        SetSaddle(view.GetZDO().GetBool("HaveSaddle"));
    }

    private void RPC_AddSaddle(long sender)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view.IsOwner() || m_saddle == null || view.GetZDO().GetBool("HaveSaddle")) return;
        view.GetZDO().Set("HaveSaddle", true);
        SetSaddle(true);
    }

    private bool DropSaddle(Vector3 userPoint) => false;

    public bool m_dropSaddleOnDeath = true;
    public float m_tamingTime = 1800f;

    public bool IsTamed() { Character character = GetComponent<Character>(); return character != null && character.IsTamed(); }
    public bool IsHungry() => false;
}

public partial class VisEquipment
{
    public SkinnedMeshRenderer m_bodyModel;
    private GameObject m_rightItemInstance;
    private int m_chestItem;
    private int m_legItem;
    private int m_shoulderItem;
    private int m_helmetItem;

    private void UpdateLodgroup() { }
    private bool SetChestEquipped(int hash) { if (m_chestItem == hash) return false; m_chestItem = hash; Material armor = ArmorMaterial(hash); if (m_bodyModel != null && m_bodyModel.material != null) m_bodyModel.material.SetTexture(s_chestTex, armor != null ? armor.GetTexture(s_chestTex) : null); UpdateLodgroup(); return true; }
    private bool SetLegEquipped(int hash) { if (m_legItem == hash) return false; m_legItem = hash; Material armor = ArmorMaterial(hash); if (m_bodyModel != null && m_bodyModel.material != null) m_bodyModel.material.SetTexture(s_legsTex, armor != null ? armor.GetTexture(s_legsTex) : null); UpdateLodgroup(); return true; }
    private bool SetShoulderEquipped(int hash, int variant) { if (m_shoulderItem == hash) return false; m_shoulderItem = hash; UpdateLodgroup(); return true; }
    private bool SetHelmetEquipped(int hash, int hairHash) { if (m_helmetItem == hash) return false; m_helmetItem = hash; UpdateLodgroup(); return true; }
}

public partial class ZDO
{
    public void RemoveZDOID(string name) => RemoveZDOID(name.GetStableHashCode());
    public void RemoveZDOID(int hash) { m_ids.Remove(hash); }
}

public static partial class ZDOVars
{
    public static readonly int s_emoteOneshot = "emote_oneshot".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
}

public partial class ZInput
{
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
}

public partial class ZNetView
{
    public const long Everybody = 0L;
}

public partial class ZSFX
{
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public bool m_playOnAwake = true;
}

public partial class ZoneSystem
{
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        height = heightmap != null && heightmap.GetWorldHeight(p, out float h) ? h : 0f;
        return heightmap != null;
    }

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) => GetGroundHeight(p, out height);
    public bool IsLava(Vector3 p) => false;
}

public partial class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;

    public static float GetSFXVolume() => 1f;
}

public partial class GraphicsSettingsManager
{
    public partial class GraphicsSettings
    {
        public int m_lod;
    }

    public static GraphicsSettingsManager Instance;
    public GraphicsSettings ActiveSettings = new GraphicsSettings();
}

public partial class SE_Shield : StatusEffect
{
    public EffectList m_breakEffects = new EffectList();
}

public partial class Demister : MonoBehaviour { }

public partial class Raven : MonoBehaviour
{
    public EffectList m_idleEffect = new EffectList();
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public partial class RandomSpeak : MonoBehaviour { }

public partial class LevelEffects : MonoBehaviour { }

public partial class SpawnSystem
{
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly = false, bool procreationOnly = false)
    {
        string name = prefab != null ? prefab.name : "";
        int count = 0;
        // The eventCreaturesOnly and procreationOnly flags are ignored, so every character of the
        // prefab within range is counted. In the game these flags narrow the count.
        foreach (Character character in Character.GetAllCharacters())
            if (character != null && Utils.GetPrefabName(character.gameObject) == name && Vector3.Distance(character.transform.position, center) <= maxRange) count++;
        return count;
    }
}

public partial class PrivateArea : MonoBehaviour
{
    /// <summary>No ward stands in this world, so every point is open.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public partial class Fireplace : MonoBehaviour
{
    public float m_maxFuel = 10f;

    public void AddFuel(float fuel)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) + fuel, 0f, m_maxFuel));
    }
}

/// <summary>A fermenter: Use puts in the first item of the user's inventory that one of its conversions takes, and once
/// it has fermented for m_fermentationDuration seconds Use drops what the conversion makes.</summary>
public partial class Fermenter : MonoBehaviour, Interactable
{
    [Serializable]
    public partial class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 4;
    }

    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private ItemConversion GetConversion(string from) => m_conversion.FirstOrDefault(c => c.m_from != null && c.m_from.gameObject.name == from);

    /// <summary>
    /// This fermenter works without any cover, while the game's fermenter works only when it is
    /// covered.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (hold || view == null || !view.IsValid()) return false;
        ZDO zdo = view.GetZDO();
        string content = zdo.GetString("Content");
        if (content == "")
        {
            ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && GetConversion(i.m_dropPrefab.name) != null);
            return item != null && UseItem(user, item);
        }
        ItemConversion conversion = GetConversion(content);
        if (conversion == null || (ZNet.instance.GetTime() - new DateTime(zdo.GetLong("StartTime"))).TotalSeconds < m_fermentationDuration) return false;
        zdo.Set("Content", "");
        ItemDrop.DropItem(conversion.m_to.m_itemData, conversion.m_producedItems, transform.position + transform.forward + Vector3.up, Quaternion.identity);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || view.GetZDO().GetString("Content") != "" || item?.m_dropPrefab == null || GetConversion(item.m_dropPrefab.name) == null) return false;
        user.GetInventory().RemoveOneItem(item);
        view.GetZDO().Set("Content", item.m_dropPrefab.name);
        view.GetZDO().Set("StartTime", ZNet.instance.GetTime().Ticks);
        return true;
    }
}

public static partial class VanillaPrefabs
{
    /// <summary>The materials that Magic's recipes ask for.</summary>
    private static readonly string[] MagicMaterials =
    {
        "Wood", "Eitr", "Crystal", "BlackCore", "Blackwood", "Coal", "DragonTear", "ElderBark", "FlametalNew", "Guck",
        "MoltenCore", "Obsidian", "SurtlingCore", "YggdrasilWood", "Bloodbag", "Ectoplasm", "FreezeGland", "Ooze",
    };

    private static readonly string[] MagicFoods = { "Blueberries", "Dandelion", "Thistle", "Honey", "MeadEitrMinor", "Cloudberry", "MushroomYellow" };

    /// <summary>The mead bases that Magic's potions are cloned from, each worth what its cauldron recipe takes (a mead is valued by its base), and the barley wine.</summary>
    private static readonly ItemRow[] MagicMeads =
    {
        new ItemRow("MeadBaseHealthMinor", ItemDrop.ItemData.ItemType.Material, 10, value: 30), new ItemRow("MeadBaseStaminaMinor", ItemDrop.ItemData.ItemType.Material, 10, value: 30),
        new ItemRow("MeadBaseTasty", ItemDrop.ItemData.ItemType.Material, 10, value: 30), new ItemRow("MeadBasePoisonResist", ItemDrop.ItemData.ItemType.Material, 10, value: 40),
        new ItemRow("MeadBaseHealthMedium", ItemDrop.ItemData.ItemType.Material, 10, value: 60), new ItemRow("MeadBaseStaminaMedium", ItemDrop.ItemData.ItemType.Material, 10, value: 60),
        new ItemRow("MeadBaseFrostResist", ItemDrop.ItemData.ItemType.Material, 10, value: 60), new ItemRow("BarleyWineBase", ItemDrop.ItemData.ItemType.Material, 10, value: 80),
        new ItemRow("MeadBaseEitrMinor", ItemDrop.ItemData.ItemType.Material, 10, value: 100), new ItemRow("BarleyWine", ItemDrop.ItemData.ItemType.Consumable, 10),
    };

    /// <summary>The projectiles that Magic's spells fire.</summary>
    private static readonly string[] MagicProjectiles =
        { "staff_fireball_projectile", "staff_iceshard_projectile", "dragon_ice_projectile", "bonemass_throw_projectile", "gdking_root_projectile" };

    /// <summary>The effects that Magic's spells play by name.</summary>
    private static readonly string[] MagicEffects =
        { "fx_fireball_staff_explosion", "fx_iceshard_launch", "sfx_Potion_health_medium", "fx_chainlightning_hit", "vfx_Burning", "sfx_HiveQueen_callout", "fx_gdking_rootspawn" };

    /// <summary>The other creatures that Magic's spells summon, each of its biome's faction.</summary>
    private static readonly (string Name, Character.Faction Faction, float Health)[] MagicSummons =
    {
        ("Surtling", Character.Faction.Demon, 30f), ("TentaRoot", Character.Faction.ForestMonsters, 20f), ("Moose", Character.Faction.AnimalsVeg, 150f),
        ("StoneGolem", Character.Faction.MountainMonsters, 800f), ("Lox", Character.Faction.PlainsMonsters, 1000f), ("Seeker", Character.Faction.MistlandsMonsters, 160f),
        ("Asksvin", Character.Faction.Demon, 300f),
    };

    /// <summary>Magic's recipe materials, its projectiles and effects, the Wolf and the other creatures it summons (the mounts saddled), a wall panel, a fermenter, a cauldron, a runestone to read, and a
    /// rock model on rock4_forest (the template of its rocks).</summary>
    public static void RegisterMagic(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_Magic");
        root.SetActive(false);
        foreach (string name in MagicMaterials.Concat(MagicFoods))
        {
            if (scene.GetPrefab(name) != null) continue;
            bool food = MagicFoods.Contains(name);
            GameObject item = ItemPrefab(new ItemRow(name, food ? ItemDrop.ItemData.ItemType.Consumable : ItemDrop.ItemData.ItemType.Material, food ? 50 : 100), root.transform);
            scene.m_prefabs.Add(item);
            db.m_items.Add(item);
        }
        AddItems(MagicMeads, root.transform, scene, db);
        foreach (string name in MagicProjectiles)
        {
            if (scene.GetPrefab(name) != null) continue;
            GameObject projectile = Networked(name, root.transform);
            projectile.AddComponent<Projectile>();
            scene.m_prefabs.Add(projectile);
        }
        foreach (string name in MagicEffects)
            if (scene.GetPrefab(name) == null) scene.m_nonNetViewPrefabs.Add(Plain(name, root.transform));
        // The sound of a broken spell, among the scene's prefabs where Magic's sound commands list them.
        if (scene.GetPrefab("sfx_shieldgenerator_shutdown") == null) scene.m_prefabs.Add(Plain("sfx_shieldgenerator_shutdown", root.transform));
        if (scene.GetPrefab("Wolf") == null)
        {
            GameObject wolf = CreaturePrefab("Wolf", Character.Faction.MountainMonsters, 80f, false, root.transform);
            wolf.AddComponent<Tameable>();
            scene.m_prefabs.Add(wolf);
        }
        foreach (var c in MagicSummons)
            if (scene.GetPrefab(c.Name) == null) scene.m_prefabs.Add(CreaturePrefab(c.Name, c.Faction, c.Health, false, root.transform));
        // The mounts among them are tameable, each with its saddle, hidden until one is put on.
        foreach (string name in new[] { "Lox", "Asksvin", "Moose" })
        {
            GameObject mount = scene.GetPrefab(name);
            if (mount.GetComponent<Tameable>() != null) continue;
            GameObject saddle = Plain("Saddle", mount.transform);
            saddle.SetActive(false);
            mount.AddComponent<Tameable>().m_saddle = saddle.AddComponent<Sadle>();
        }
        // A dropped log of wood syncs its position, as the game's item drops do (object handling moves it).
        GameObject wood = scene.GetPrefab("Wood");
        if (wood != null && wood.GetComponent<ZSyncTransform>() == null) wood.AddComponent<ZSyncTransform>();
        // The wall panel that the earth wall raises, the fermenter that brews the potions, and the cauldron where their bases are made.
        if (scene.GetPrefab("stone_wall_4x2") == null) scene.m_prefabs.Add(PiecePrefab("stone_wall_4x2", root.transform));
        if (scene.GetPrefab("fermenter") == null)
        {
            GameObject fermenter = PiecePrefab("fermenter", root.transform);
            fermenter.AddComponent<Fermenter>();
            scene.m_prefabs.Add(fermenter);
        }
        if (scene.GetPrefab("piece_cauldron") == null)
        {
            GameObject cauldron = PiecePrefab("piece_cauldron", root.transform);
            cauldron.AddComponent<CraftingStation>().m_name = "$piece_cauldron";
            scene.m_prefabs.Add(cauldron);
        }
        if (scene.GetPrefab("Runestone_Meadows") == null)
        {
            GameObject stone = Networked("Runestone_Meadows", root.transform);
            stone.layer = LayerMask.NameToLayer("static_solid");
            stone.AddComponent<BoxCollider>();
            stone.AddComponent<RuneStone>();
            scene.m_prefabs.Add(stone);
        }
        GameObject rock = scene.GetPrefab("rock4_forest");
        if (rock != null && rock.GetComponentInChildren<MeshRenderer>(true) == null)
        {
            GameObject model = Plain("model", rock.transform);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "rock" };
            rock.AddComponent<Destructible>();
        }
    }
}
