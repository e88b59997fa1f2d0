// Stand-in for the game's creatures (Character, Humanoid, Player, Ragdoll, ZSyncAnimation, VisEquipment, Sadle, Tameable, CharacterDrop, Attack, Skills, Interactable/Hoverable/IDestructible): health, damage and death, movement, hand items, use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = Default | Tree | Character }

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public partial interface IDestructible
{
    DestructibleType GetDestructibleType();
    void Damage(HitData hit);
}

public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public bool m_hideHud;
    public float m_health = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_jumpForce = 8f;
    public bool m_canSwim = true;
    public float m_swimDepth = 2f;
    public float m_swimSpeed = 2f;
    public float m_swimTurnSpeed = 100f;
    public float m_swimAcceleration = 0.05f;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_critHitEffects = new EffectList();
    public EffectList m_backstabHitEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;

    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected SEMan m_seman;
    protected Rigidbody m_body;
    protected BaseAI m_baseAI;
    protected bool m_blocking;
    protected float m_backstabTime = -99999f;
    protected bool m_crouchToggled;
    protected float m_staggerTimer;
    protected Vector3 m_moveDir = Vector3.zero;
    protected Vector3 m_lookDir = Vector3.forward;
    protected bool m_run;
    private float m_localHealth = -1f;
    private float m_groundHeight;
    private bool m_airborne;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        if (m_body != null) m_body.m_ownerMoves = true;
        m_baseAI = GetComponent<BaseAI>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan(this, m_nview);
        if (m_nview != null && m_nview.IsValid())
        {
            if (m_nview.GetZDO().GetFloat("health", -1f) < 0f) SetupMaxHealth();
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        if (m_nview != null && m_nview.IsValid()) m_seman.Update(m_nview.GetZDO(), dt);
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        CustomFixedUpdate(dt);
    }

    /// <summary>Walks or swims along the move direction into the body's velocity, falls while airborne, moves by that velocity, lands, and turns toward the look direction.</summary>
    private void UpdateMotion(float dt)
    {
        if (IsDead()) return;
        if (m_flying) { UpdateFlying(dt); FlyStep(dt); return; }
        if (IsSwimming()) UpdateSwimming(dt); else UpdateWalking(dt);
        Vector3 velocity = GetBodyVelocity();
        // An upward velocity given to a body on the ground (a lift) makes it airborne.
        if (!m_airborne && velocity.y > 1e-3f) { m_groundHeight = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : transform.position.y; m_airborne = true; }
        // Motion is stepped by hand here, with gravity fixed at 20 per second squared, unlike the
        // game, where the Rigidbody's physics moves the body.
        if (m_airborne) velocity.y -= 20f * dt; else velocity.y = 0f;
        SetBodyVelocity(velocity);
        transform.position += velocity * dt + PushStep(dt);
        UpdateGroundContact(dt);
        m_stepVelocity = new Vector3(GetBodyVelocity().x, 0f, GetBodyVelocity().z);
        Vector3 look = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(look.normalized), m_turnSpeed * dt);
    }

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0.0001f) m_lookDir = dir.normalized; }
    public Vector3 GetLookDir() => m_lookDir;
    public void SetRun(bool run) => m_run = run;
    public virtual bool CanMove() => !IsDead() && !IsStaggering();
    public bool IsOnGround() => !m_airborne;
    public bool IsSwimming() => m_canSwim && ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - m_swimDepth;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;

    public void Jump(bool force = false)
    {
        if (!force && (!IsOnGround() || !CanMove())) return;
        ForceJump(Vector3.up * m_jumpForce);
    }

    public void ForceJump(Vector3 force, bool effects = true)
    {
        if (!m_airborne) m_groundHeight = transform.position.y;
        m_airborne = true;
        SetBodyVelocity(new Vector3(GetBodyVelocity().x, force.y, GetBodyVelocity().z));
        transform.position += new Vector3(force.x, 0f, force.z) * 0.1f;
        if (effects) m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>Max health starts again from the base health (m_health) times the level (its stars) where something changed
    /// it or the level is above 1, and health is full.</summary>
    protected virtual void SetupMaxHealth()
    {
        if (m_nview != null && m_nview.IsValid() && (GetLevel() > 1 || m_nview.GetZDO().GetFloat("max_health", -1f) >= 0f)) SetMaxHealth(m_health * GetLevel());
        SetHealth(GetMaxHealth());
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => m_baseAI;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    /// <summary>
    /// A fixed 1.6 above the feet in this stub, unlike the game, which takes the position of the
    /// character's eye transform.
    /// </summary>
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public float GetRadius() { CapsuleCollider capsule = GetComponent<CapsuleCollider>(); return capsule != null ? capsule.radius : 0.5f; }

    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("level", 1) : 1;

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat("health", GetMaxHealth());
        return m_localHealth < 0f ? GetMaxHealth() : m_localHealth;
    }
    public void SetHealth(float health)
    {
        health = Mathf.Max(health, 0f);
        // The body keeps the last health too: a creature killed and gone from the net still reads its end health.
        m_localHealth = health;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", health);
    }
    public virtual float GetMaxHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("max_health", m_health) : m_health;
    public float GetHealthPercentage() => GetMaxHealth() <= 0f ? 0f : GetHealth() / GetMaxHealth();
    public virtual bool IsDead() => false;
    public virtual bool InGodMode() => false;

    public virtual bool IsCrouching() => m_crouchToggled;
    public virtual float GetStealthFactor() => IsCrouching() ? 0.5f : 1f;
    public virtual float GetNoiseRange() => IsCrouching() ? 5f : 15f;

    public DestructibleType GetDestructibleType() => DestructibleType.Character;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || GetHealth() <= 0f || IsDead() || InGodMode()) return;
        Character attacker = hit.GetAttacker();
        if (hit.HaveAttacker() && attacker == null) return;
        m_lastHit = hit;
        if (attacker != null && !attacker.IsPlayer() && m_baseAI != null && !m_baseAI.IsAlerted()) hit.m_backstabBonus = Mathf.Max(hit.m_backstabBonus, 1f);
        // The target's own modifiers and its status effects' resist or sharpen each damage type.
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier mod);
        m_seman.OnDamaged(hit, attacker);
        if (m_baseAI != null) m_baseAI.OnDamaged(hit.GetTotalDamage(), attacker);
        ApplyPushback(hit);
        if (hit.m_damage.m_frost > 0f) AddFrostDamage(hit.m_damage.m_frost, hit.m_itemLevel);
        ApplyDamage(hit, true, true, mod);
    }

    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        if (IsDead()) return;
        float total = hit.GetTotalDamage();
        if (showDamageText && total > 0f && DamageText.instance != null)
            DamageText.instance.ShowText(mod, hit.m_point, total, IsPlayer() || (hit.GetAttacker() != null && hit.GetAttacker().IsPlayer()));
        if (total <= 0f) return;
        float health = GetHealth() - total;
        SetHealth(health);
        m_onDamaged?.Invoke(total, hit.GetAttacker());
        if (health <= 0f) OnDeath();
    }

    protected virtual void OnDeath()
    {
        GameObject[] created = m_deathEffects.Create(transform.position, transform.rotation, transform);
        foreach (GameObject go in created)
        {
            Ragdoll ragdoll = go.GetComponent<Ragdoll>();
            if (ragdoll == null) continue;
            ragdoll.Setup(GetBodyVelocity(), 0f, 0f, 0f, GetComponent<CharacterDrop>());
            OnRagdollCreated(ragdoll);
        }
        // A boss's death marks it defeated in the world (its global key, as the console's setkey does).
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey) && ZoneSystem.instance != null) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    protected virtual void OnRagdollCreated(Ragdoll ragdoll) { }
}

public partial class Humanoid : Character
{
    public ItemDrop m_unarmedWeapon;
    public EffectList m_pickupEffects = new EffectList();
    public EffectList m_dropEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_timeSinceLastAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        SetupAnimationState();
        SetupVisEquipment(m_visEquipment, false);
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        m_timeSinceLastAttack += Time.fixedDeltaTime;
        if (m_currentAttack != null && !m_currentAttack.Update(Time.fixedDeltaTime)) m_currentAttack = null;
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);
    public override bool InAttack() => m_currentAttack != null;

    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if ((InAttack() && !HaveQueuedChain()) || InDodge() || !CanMove()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (m_currentAttack != null) m_currentAttack.Stop();
        m_currentAttack = new Attack();
        if (!m_currentAttack.Start(this, m_body, m_zanim, weapon, secondaryAttack, target))
        {
            m_currentAttack = null;
            return false;
        }
        m_currentAttackIsSecondary = secondaryAttack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    /// <summary>A chained weapon may follow up once the current swing has landed.</summary>
    protected bool HaveQueuedChain() => m_currentAttack != null && m_currentAttack.m_attackChainLevels > 1 && m_currentAttack.HasLanded();

    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (m_leftItem == null && m_rightItem == null) return;
        if (!onlyRightHand) { m_hiddenLeftItem = m_leftItem; m_leftItem = null; }
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        SetupVisEquipment(m_visEquipment, false);
    }

    protected void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        if (!onlyRightHand && m_hiddenLeftItem != null) { m_leftItem = m_hiddenLeftItem; m_hiddenLeftItem = null; }
        if (m_hiddenRightItem != null) { m_rightItem = m_hiddenRightItem; m_hiddenRightItem = null; }
        SetupVisEquipment(m_visEquipment, false);
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) { if (m_leftItem != item) UnequipItem(m_leftItem, false); m_leftItem = item; }
        else if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility) { if (m_utilityItem != null) m_utilityItem.m_equipped = false; m_utilityItem = item; }
        else if (!Wear(item)) { if (m_rightItem != item) UnequipItem(m_rightItem, false); m_rightItem = item; }
        item.m_equipped = true;
        SetupAnimationState();
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        m_wornItems.Remove(item);
        item.m_equipped = false;
        SetupAnimationState();
        SetupVisEquipment(m_visEquipment, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_leftItem || item == m_rightItem || item == m_utilityItem || m_wornItems.Contains(item));

    protected void SetupAnimationState()
    {
        if (m_zanim == null) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        m_zanim.SetInt("statef", weapon != null ? (int)weapon.m_shared.m_animationState : 0);
    }

    protected virtual void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null) return;
        visEq.SetLeftItem(m_leftItem != null && m_leftItem.m_dropPrefab != null ? m_leftItem.m_dropPrefab.name : "", 0);
        visEq.SetRightItem(m_rightItem != null && m_rightItem.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
    }

    protected override void OnRagdollCreated(Ragdoll ragdoll)
    {
        VisEquipment visEq = ragdoll.GetComponent<VisEquipment>();
        if (visEq != null) SetupVisEquipment(visEq, true);
    }
}

public partial class Player : Humanoid
{
    /// <summary>The local player's frame: emotes, hotbar keys, and the controls: walking with W/A/S/D (Shift runs) along the
    /// look direction, the attack buttons, the jump and the Power button (the chosen Forsaken Power).</summary>
    private void Update()
    {
        UpdateEmote();
        UpdateHotbar();
        if (this != m_localPlayer || !TakeInput()) return;
        if (ZInput.GetButtonDown("GP")) StartGuardianPower();
        Vector3 forward = new Vector3(m_lookDir.x, 0f, m_lookDir.z).normalized, right = new Vector3(forward.z, 0f, -forward.x);
        Vector3 move = (Input.GetKey(KeyCode.W) ? forward : Vector3.zero) - (Input.GetKey(KeyCode.S) ? forward : Vector3.zero)
            + (Input.GetKey(KeyCode.D) ? right : Vector3.zero) - (Input.GetKey(KeyCode.A) ? right : Vector3.zero);
        SetControls(move, ZInput.GetButton("Attack"), ZInput.GetButton("Attack"), ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButton("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false);
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private string m_playerName = "";
    private bool m_dead;
    private bool m_pvp;
    private bool m_godMode;
    private Skills m_skills;
    private IDoodadController m_doodadController;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_faction = Faction.Players;
        m_skills = GetComponent<Skills>();
    }

    protected override void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    public static List<Player> GetAllPlayers() => s_players;

    public virtual void OnSpawned(bool spawnValkyrie) { m_dead = false; }

    public override bool IsPlayer() => true;
    public override bool IsDead() => m_dead;
    /// <summary>The console's god mode: while on, no hit harms the player.</summary>
    public override bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public long GetPlayerID() => m_playerID;

    /// <summary>The player's Use on an object: the first Interactable on it or its parents handles it.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || IsDead() || InAttack()) return false;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }
    public void SetPlayerID(long playerID, string name) { m_playerID = playerID; m_playerName = name; if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); }
    public string GetPlayerName() => m_playerName;
    public override string GetHoverName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    /// <summary>
    /// Always false in this stub, unlike the game, where it is true while the player is being
    /// teleported.
    /// </summary>
    public bool IsTeleporting() => false;
    public bool IsPVPEnabled() => m_pvp;
    public IDoodadController GetDoodadController() => m_doodadController;
    public float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) if (item.m_equipped && item.IsEquipable()) armor += item.GetArmor();
        return armor;
    }

    protected override void OnDeath()
    {
        // Here death only flags the player and raises m_onDeath, unlike the game, where a player's
        // death also leaves a tombstone that holds the inventory.
        m_dead = true;
        m_onDeath?.Invoke();
    }
}

public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Start()
    {
        if (m_ttl > 0f) InvokeRepeating("DestroyNow", m_ttl, 1f);
    }

    public Vector3 GetAverageBodyPosition()
    {
        Rigidbody[] bodies = GetComponentsInChildren<Rigidbody>();
        if (bodies.Length == 0) return transform.position;
        Vector3 sum = Vector3.zero;
        foreach (Rigidbody body in bodies) sum += body.transform.position;
        return sum / bodies.Length;
    }

    private void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (ZNetScene.instance != null && m_nview != null && m_nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    public static int GetHash(string name) => Animator.StringToHash(name);
    public bool HasParameter(string name, AnimatorControllerParameterType type)
    {
        int hash = GetHash(name);
        return m_animator != null && m_animator.parameters.Any(p => p.nameHash == hash && p.type == type);
    }
    /// <summary>
    /// These setters reach only the local Animator in this stub, unlike the game, which also shares
    /// the values through the network object so that other clients play the same animation.
    /// </summary>
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);
    public void SetBool(int hash, bool value) { if (m_animator != null) m_animator.SetBool(hash, value); }
    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);
    public void SetFloat(int hash, float value) { if (m_animator != null) m_animator.SetFloat(hash, value); }
    public void SetInt(string name, int value) => SetInt(GetHash(name), value);
    public void SetInt(int hash, int value) { if (m_animator != null) m_animator.SetInteger(hash, value); }
}

public partial class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    private string m_leftItem = "";
    private string m_rightItem = "";
    private int m_leftItemVariant;
    private int m_leftBackItem;
    private int m_leftBackItemVariant;
    private int m_leftBackItemQuality;
    private int m_rightBackItem;
    private int m_rightBackItemQuality;
    private int m_modelIndex;
    private int m_hairItem;
    private int m_beardItem;
    private Vector3 m_skinColor = Vector3.one;
    private Vector3 m_hairColor = Vector3.one;

    /// <summary>
    /// These setters only store the values in this stub, unlike the game, which shows the matching
    /// item, hair and body models on the character.
    /// </summary>
    public void SetLeftItem(string name, int variant) { m_leftItem = name; m_leftItemVariant = variant; }
    public void SetRightItem(string name) => m_rightItem = name;
    public void SetLeftBackItem(int hash, int variant, int quality) { m_leftBackItem = hash; m_leftBackItemVariant = variant; m_leftBackItemQuality = quality; }
    public void SetRightBackItem(int hash, int quality) { m_rightBackItem = hash; m_rightBackItemQuality = quality; }
    public void SetModel(int index) => m_modelIndex = index;
    public void SetHairItem(int hash) => m_hairItem = hash;
    public void SetBeardItem(int hash) => m_beardItem = hash;
    public void SetSkinColor(Vector3 color) => m_skinColor = color;
    public void SetHairColor(Vector3 color) => m_hairColor = color;
}

public partial interface IDoodadController
{
    Component GetControlledComponent();
    bool IsValid();
}

public partial class Sadle : MonoBehaviour, IDoodadController
{
    private Character m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
    }

    public Character GetCharacter() => m_character;
    public Component GetControlledComponent() => m_character;
    public bool IsValid() => this;
    public bool HaveValidUser() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_user) != 0L;
}

public partial class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
}

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    private Character m_character;

    private void Start()
    {
        m_character = GetComponent<Character>();
        if (m_character != null) m_character.m_onDeath += OnDeath;
    }

    private void OnDeath()
    {
        if (m_character == null || !m_character.IsOwner()) return;
        DropItems(GenerateDropList(), m_character.GetCenterPoint() + transform.TransformVector(m_spawnOffset), 0.5f);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        int level = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax);
            if (drop.m_levelMultiplier) amount *= level;
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool cheated = false)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
            for (int i = 0; i < drop.Value; i++)
            {
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                Vector3 position = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject go = Instantiate(drop.Key, position, rotation);
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null) { item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel; item.m_itemData.m_cheated = cheated; }
            }
    }
}

public partial class Attack
{
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f;
    public float m_attackDuration = 0.8f;
    private float m_time;
    private bool m_stopped;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public Character m_target;

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, ItemDrop.ItemData weapon, bool secondary, Character target)
    {
        m_character = character;
        m_weapon = weapon;
        m_target = target;
        Attack source = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (source != null) { m_attackAnimation = source.m_attackAnimation; m_attackRandomAnimations = source.m_attackRandomAnimations; m_attackChainLevels = source.m_attackChainLevels; m_attackRange = source.m_attackRange; m_attackDuration = source.m_attackDuration; m_attackStamina = source.m_attackStamina; }
        TakeSettings(source);
        // The swing costs its stamina as it starts; without enough it does not start.
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            if (character == Player.m_localPlayer) Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && !UseAmmo(out m_ammoItem)) return false;
        if (character is Player player) player.UseStamina(stamina);
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation)) zanim.SetTrigger(m_attackAnimation);
        // The stub hits a given target as soon as the swing starts and fires nothing for
        // projectile attacks, unlike the game, where the hit or the projectile comes during the
        // attack animation.
        if (target != null && source?.m_attackType != AttackType.Projectile && Vector3.Distance(character.transform.position, target.transform.position) <= m_attackRange + 1f)
        {
            target.Damage(WeaponHit(target.GetCenterPoint(), (target.transform.position - character.transform.position).normalized, false));
        }
        return true;
    }

    /// <summary>The swing's hit: each living character other than the attacker within the attack's range and angle in front
    /// takes the weapon's damage. A swing started at a given target struck it at its start, and stays its swing once it is gone.</summary>
    public void DoMeleeAttack()
    {
        if (m_character == null || m_weapon == null || (object)m_target != null) return;
        Transform origin = m_character.transform;
        bool hitSomeone = false;
        foreach (Character other in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = other.transform.position - origin.position;
            to.y = 0f;
            if (other == m_character || other.IsDead() || other.GetHealth() <= 0f || to.magnitude > m_attackRange + 1f || Vector3.Angle(origin.forward, to) > m_attackAngle * 0.5f) continue;
            other.Damage(WeaponHit(other.GetCenterPoint(), to.normalized, false));
            hitSomeone = true;
        }
        // A swing that struck trains the weapon's skill.
        if (hitSomeone && m_character is Player player) player.RaiseSkill(m_weapon.m_shared.m_skillType, m_raiseSkillAmount);
    }

    /// <summary>The weapon's hit (with its ammo's damage), the attacker set, shaped by the attack's multipliers, a creature's
    /// level (its stars: x1.5 at level 2, x2 at 3; not the player's) and the attacker's status effects.</summary>
    private HitData WeaponHit(Vector3 point, Vector3 dir, bool ranged)
    {
        var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = point, m_dir = dir, m_ranged = ranged, m_pushForce = m_weapon.m_shared.m_attackForce, m_skill = m_weapon.m_shared.m_skillType,
            m_blockable = m_weapon.m_shared.m_blockable, m_dodgeable = m_weapon.m_shared.m_dodgeable, m_backstabBonus = m_weapon.m_shared.m_backstabBonus };
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.SetAttacker(m_character);
        ModifyDamage(hit, m_character.IsPlayer() ? 1f : 1f + 0.5f * Mathf.Max(0, m_character.GetLevel() - 1));
        m_character.GetSEMan().ModifyAttack(hit.m_skill, ref hit);
        return hit;
    }

    /// <summary>False once the swing is over or was stopped.</summary>
    public bool Update(float dt)
    {
        m_time += dt;
        return !m_stopped && m_time < m_attackDuration;
    }

    public bool HasLanded() => m_time >= m_attackDuration * 0.5f;
    public void Stop() => m_stopped = true;
    public Attack Clone() => (Attack)MemberwiseClone();
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Ride = 110, All = 999 }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    /// <summary>The console's raiseskill: the named skill goes up by that many levels, up to 100.</summary>
    public void CheatRaiseSkill(string name, float value)
    {
        if (!Enum.TryParse(name, true, out SkillType skill) || !Enum.IsDefined(typeof(SkillType), skill)) { Console.instance?.Print("Skill not found " + name); return; }
        m_levels[skill] = Mathf.Clamp(GetSkillLevel(skill) + value, 0f, 100f);
        Console.instance?.Print("Skill increased " + skill + ": " + m_levels[skill]);
    }
}
