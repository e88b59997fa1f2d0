// Stand-in for the game's members that the Weapons part calls and patches (stamina use, attack and projectile settings, animation events, weapon trails, status-effect stamina modifiers, skill factors): plain, single-player.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Sits on a character's animated model and receives its animation events; the swing's hit event falls once
/// the current attack has landed (half its duration).</summary>
public partial class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;
    public float m_pauseSpeed = 1f;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // A hit pause holds the animation; when it runs out the animator goes back to its own pace.
        if (m_pauseTimer > 0f)
        {
            m_pauseTimer -= fixedDeltaTime;
            if (m_pauseTimer <= 0f && m_animator != null) m_animator.speed = 1f;
        }
        if (m_character is Humanoid humanoid && humanoid.AttackTriggerDue()) OnAttackTrigger();
    }

    public void Speed(float speedScale) { if (m_animator != null) m_animator.speed = speedScale; }
    public void OnAttackTrigger() { if (m_character is Humanoid humanoid) humanoid.OnAttackTrigger(); }
    public void TrailOn() { }
    public void TrailOff() { }
}

/// <summary>Reads the local player's attack buttons (Mouse0 the attack, Mouse2 the secondary, Mouse1 the block) and passes
/// them on as the game's controller does; a pressed button starts the swing.</summary>
public partial class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() => m_character = GetComponent<Player>();

    private void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead()) return;
        bool input = m_character.TakesInput();
        bool attack = input && Input.GetKey(KeyCode.Mouse0);
        bool secondary = input && Input.GetKey(KeyCode.Mouse2);
        bool block = input && Input.GetKey(KeyCode.Mouse1);
        m_character.SetControls(Vector3.zero, attack, attack, secondary, secondary, block, block, false, false, false, false);
        if (attack || secondary) m_character.StartAttack(null, secondary);
    }
}

public partial class MeleeWeaponTrail : MonoBehaviour
{
    public Transform _base;
    public Transform _tip;
    public Color[] _colors;
    public float[] _sizes;
    public float _lifeTime = 1f;
    public Material _material;
    public Mesh m_trailMesh;
    public GameObject m_trailObject;
}

/// <summary>Whether a cinematic is playing; none is, here.</summary>
public static partial class CinematicsManager
{
    public static bool IsPlaying() => false;
}

public partial class StatusEffect
{
}

public partial class Character
{
    public GameObject m_visual;
    protected Vector3 m_currentVel;
    protected bool m_groundContact = true;

    /// <summary>A stagger sent to this character's owner.</summary>
    private void RPC_Stagger(long sender, Vector3 forceDirection) => Stagger(forceDirection);

    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    /// <summary>A random factor that rises with the skill: between 0.25 and 0.5 at skill 0, 1 at skill 100.</summary>
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => Mathf.Lerp(UnityEngine.Random.Range(0.25f, 0.5f), 1f, GetSkillFactor(skill));
    public float GetStaminaPercentage() => this is Player player ? player.GetStaminaPercentage() : 1f;
    public bool IsPVPEnabled() => this is Player player && player.IsPVPEnabled();
    public virtual bool InCutscene() => false;
    public virtual bool IsDebugFlying() => false;
    public bool InWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
}

public partial class Humanoid
{
    private Attack m_triggeredAttack;

    /// <summary>True once per swing: its attack has landed and its hit event has not fallen yet.</summary>
    public bool AttackTriggerDue() => m_currentAttack != null && m_currentAttack != m_triggeredAttack && m_currentAttack.HasLanded();

    /// <summary>The swing's hit event: the attack, with the settings it took when it started, hits.</summary>
    public void OnAttackTrigger()
    {
        if (m_currentAttack == null) return;
        m_triggeredAttack = m_currentAttack;
        m_currentAttack.OnAttackTrigger();
    }

    public static float m_perfectBlockInterval = 0.25f;

    /// <summary>The ammo worn (equipped).</summary>
    public ItemDrop.ItemData GetAmmoItem() => m_wornItems.Find(i => i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);

    /// <summary>The shield in the left hand, or else the weapon held.</summary>
    protected ItemDrop.ItemData GetCurrentBlocker() => m_leftItem != null ? m_leftItem : GetCurrentWeapon();

    /// <summary>A raised guard facing the attacker takes the hit on the blocker: it deals no damage, stagger or push.</summary>
    protected bool BlockAttack(HitData hit, Character attacker)
    {
        if (hit == null || !IsBlocking() || GetCurrentBlocker() == null || !hit.m_blockable) return false;
        if (attacker != null && Vector3.Dot(attacker.transform.position - transform.position, transform.forward) < 0f) return false;
        hit.m_damage.Modify(0f);
        hit.m_pushForce = 0f;
        hit.m_staggerMultiplier = 0f;
        return true;
    }
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;
}

public partial class Player
{
    public EffectList m_perfectBlockEffect = new EffectList();

    public override float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    public bool IsRiding() => m_doodadController is Sadle;
    public bool CanSwitchPVP() => true;
    internal bool TakesInput() => TakeInput();
    public override float GetStealthFactor() => base.GetStealthFactor();
    private float m_attackDrawTime;
    private bool m_attackHold;

    /// <summary>A held bow draws over time; the draw starts again when the hold is let go.</summary>
    private void UpdateAttackBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw) return;
        m_attackDrawTime = m_attackHold ? m_attackDrawTime + dt : 0f;
    }

    private void OnDisable() { }
}

public partial class Attack
{
    public float m_attackStamina = 20f;
    private int m_currentAttackCainLevel;
    public float m_drawDurationMin;
    public int m_projectiles = 1;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_speedFactor = 0.2f;
    public bool m_consumeItem;
    public float m_raiseSkillAmount = 1f;
    public float m_attackHealthReturnHit;
    public float m_attackEitrAdd;
    public float m_attackHitNoise;

    public bool IsDone() => m_stopped || m_time >= m_attackDuration;

    /// <summary>The stamina a swing costs, as the attacker's status effects change it.</summary>
    private float GetAttackStamina()
    {
        float stamina = m_attackStamina;
        if (m_character != null && m_character.GetSEMan() != null)
            foreach (StatusEffect effect in m_character.GetSEMan().GetStatusEffects()) effect.ModifyAttackStaminaUsage(m_attackStamina, ref stamina);
        return stamina;
    }

    /// <summary>What the swing does when its hit event falls: a melee or area hit, or the projectile release.</summary>
    public void OnAttackTrigger()
    {
        if (m_character == null || m_stopped) return;
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else if (m_attackType == AttackType.Area) DoAreaAttack();
        else DoMeleeAttack();
    }

    internal void TakeSettings(Attack source)
    {
        if (source == null || source == this) return;
        m_attackType = source.m_attackType;
        m_attackProjectile = source.m_attackProjectile;
        m_bowDraw = source.m_bowDraw;
        m_drawDurationMin = source.m_drawDurationMin;
        m_projectiles = source.m_projectiles;
        m_projectileVel = source.m_projectileVel;
        m_projectileVelMin = source.m_projectileVelMin;
        m_projectileAccuracy = source.m_projectileAccuracy;
        m_projectileAccuracyMin = source.m_projectileAccuracyMin;
        m_damageMultiplier = source.m_damageMultiplier;
        m_forceMultiplier = source.m_forceMultiplier;
        m_staggerMultiplier = source.m_staggerMultiplier;
        m_consumeItem = source.m_consumeItem;
        m_raiseSkillAmount = source.m_raiseSkillAmount;
        m_attackHitNoise = source.m_attackHitNoise;
        m_attackEitr = source.m_attackEitr;
    }

    /// <summary>Scales a hit by the attack's damage multiplier and the given factor.</summary>
    private void ModifyDamage(HitData hitData, float damageFactor = 1f)
    {
        hitData.m_damage.Modify(m_damageMultiplier * damageFactor);
        hitData.m_pushForce *= m_forceMultiplier;
        hitData.m_staggerMultiplier *= m_staggerMultiplier;
    }

    /// <summary>A projectile leaves from in front of the attacker's chest, along its look direction.</summary>
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        aimDir = m_character != null ? m_character.GetLookDir() : Vector3.forward;
        if (aimDir.sqrMagnitude < 0.0001f) aimDir = m_character != null ? m_character.transform.forward : Vector3.forward;
        aimDir.Normalize();
        Vector3 center = m_character != null ? m_character.GetCenterPoint() : Vector3.zero;
        spawnPoint = center + aimDir * 0.5f;
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {

        public partial class SharedData
        {
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_destroyEffect = new EffectList();
            public float m_timedBlockBonus = 1.5f;
            public float m_attackForce = 30f;
            public bool m_blockable = true;
            public bool m_dodgeable = true;
            public int m_toolTier;
            public float m_backstabBonus = 1f;
            public int m_hitVariant;
            public float m_attackStatusEffectChance = 1f;
        }
    }
}

public partial class HitData
{
    public byte m_itemWorldLevel;
    public float m_radius;
    public int m_variant;

    public float GetTotalBlockableDamage() => m_damage.GetTotalDamage();
}

public partial class Projectile
{
    public float m_drag;
    public bool m_hitMidFlight = true;
    public bool m_bounce;
    public bool m_onlyStopOnTerrain;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public float m_stayTTL = 1f;
    public bool m_projectileReturn;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public List<GameObject> m_randomSpawnOnHit = new List<GameObject>();
    public Action<Collider, Vector3, bool> m_onHit;

    private void Awake() { }
    private void RPC_OnHit(long sender) { }

    /// <summary>The networked object that a collider belongs to, or the collider's own object.</summary>
    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null) return null;
        ZNetView view = collider.GetComponentInParent<ZNetView>();
        return view != null ? view.gameObject : collider.gameObject;
    }
}

public partial class ZDO
{
    public ushort OwnerRevision { get; set; }

}

public partial class VisEquipment
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    private int m_currentRightItemHash;
    private int m_currentLeftItemHash;
    private int m_currentLeftItemVariant;

    private void LateUpdate() => UpdateEquipmentVisuals();

    /// <summary>The hands follow the item names that the humanoid set, once per frame.</summary>
    private void UpdateEquipmentVisuals()
    {
        SetRightHandEquipped(string.IsNullOrEmpty(m_rightItem) ? 0 : m_rightItem.GetStableHashCode());
        SetLeftHandEquipped(string.IsNullOrEmpty(m_leftItem) ? 0 : m_leftItem.GetStableHashCode(), m_leftItemVariant);
    }

    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        m_currentRightItemHash = hash;
        UpdateLodgroup();
        return true;
    }

    private bool SetLeftHandEquipped(int hash, int variant)
    {
        if (m_currentLeftItemHash == hash && m_currentLeftItemVariant == variant) return false;
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
        UpdateLodgroup();
        return true;
    }
}

public partial class FootStep
{
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();
    private void DoEffect(Vector3 point) { }
}

public partial class Container
{
    /// <summary>A container placed in the world without a lock is open to every player.</summary>
    private bool CheckAccess(long playerID) => true;
}

public partial class PrivateArea
{
    public float m_radius = 32f;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake() { m_nview = GetComponent<ZNetView>(); m_piece = GetComponent<Piece>(); }
    private bool IsEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("enabled", false);
    private bool IsPermitted(long playerID) => m_piece != null && m_piece.GetCreator() == playerID;
}

public partial class Tameable
{
    public void SetSaddle(bool enabled) { if (m_saddle != null) m_saddle.gameObject.SetActive(enabled); }
}

public partial class Game
{
    public static float m_localDamgeTakenRate = 1f;
    public static float m_playerDamageRate = 1f;

    public float GetDifficultyDamageScaleEnemy(Vector3 position) => 1f;
}

public partial class ZNetScene
{
    public bool IsAreaReady(Vector3 point) => true;
}

public partial class BaseAI
{
    public virtual bool HaveTarget() => false;
}

public partial class MonsterAI
{
    public override bool HaveTarget() => m_targetCreature != null;
}

public partial class Hud
{
    public void StaminaBarEmptyFlash() { }
}

public partial class DamageText
{
    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false) => ShowText(type, pos, Mathf.CeilToInt(dmg).ToString(), player);
}

public partial class GameCamera
{
    public void AddShake(Vector3 point, float range, float strength) => AddShake(point, range, strength, false);
}

public partial class ZRoutedRpc
{
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B), typeof(K));
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => Add(name, f, typeof(T), typeof(U), typeof(V), typeof(B), typeof(K), typeof(M));
}

public static partial class VanillaPrefabs
{
    private static readonly ItemRow[] WeaponsItems =
    {
        new ItemRow("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Swords, 35f),
        new ItemRow("SwordSilver", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Swords, 75f),
        new ItemRow("SwordBlackmetal", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Swords, 95f),
        new ItemRow("SwordMistwalker", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Swords, 110f),
        new ItemRow("SwordNiedhogg", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Swords, 135f),
        new ItemRow("THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.Swords, 130f),
        new ItemRow("AtgeirBronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.Polearms, 40f),
        new ItemRow("AtgeirBlackmetal", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.Polearms, 95f),
        new ItemRow("AtgeirHimminAfl", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 1, Skills.SkillType.Polearms, 125f),
        new ItemRow("SpearFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Spears, 20f),
        new ItemRow("MaceIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Clubs, 45f),
        new ItemRow("FistFenrirClaw", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Unarmed, 60f),
        new ItemRow("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, 1, Skills.SkillType.Crossbows, 100f),
        new ItemRow("BoltBone", ItemDrop.ItemData.ItemType.Ammo, 100, Skills.SkillType.Crossbows, 20f),
        new ItemRow("Wood", ItemDrop.ItemData.ItemType.Material, 50),
    };

    /// <summary>The prefabs and parts of the Weapons jobs: the weapons that its arts and legendary copies need (a spear
    /// whose secondary attack is a throw, the crossbow's bolts), wood and a chest for the fletching, the first boss, and on the player and the humanoid creatures the animation-event receiver of
    /// their model, plus the player's attack controller and skills. Call after Register, before world start.</summary>
    public static void RegisterWeapons(ZNetScene scene, ObjectDB db)
    {
        var root = new GameObject("_VanillaPrefabs_Weapons");
        root.SetActive(false);
        foreach (ItemRow row in WeaponsItems)
        {
            if (scene.GetPrefab(row.Name) != null) continue;
            GameObject item = ItemPrefab(row, root.transform);
            if (row.Skill == Skills.SkillType.Spears)
            {
                Attack secondary = item.GetComponent<ItemDrop>().m_itemData.m_shared.m_secondaryAttack;
                secondary.m_attackType = Attack.AttackType.Projectile;
                secondary.m_consumeItem = true;
                secondary.m_projectileVel = 30f;
                secondary.m_attackProjectile = scene.GetPrefab("troll_throw_projectile");
            }
            scene.m_prefabs.Add(item);
            db.m_items.Add(item);
        }
        if (scene.GetPrefab("piece_chest_wood") == null)
        {
            GameObject chest = PiecePrefab("piece_chest_wood", root.transform);
            chest.AddComponent<Container>().m_name = "$piece_chest_wood";
            scene.m_prefabs.Add(chest);
        }
        if (scene.GetPrefab("Eikthyr") == null)
        {
            GameObject boss = CreaturePrefab("Eikthyr", Character.Faction.Boss, 500f, false, root.transform);
            boss.GetComponent<Character>().m_boss = true;
            boss.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
            scene.m_prefabs.Add(boss);
        }
        foreach (GameObject prefab in scene.m_prefabs) AddWeaponsParts(prefab);
    }

    /// <summary>Gives a player or humanoid body what swings need; a second call adds nothing.</summary>
    public static void AddWeaponsParts(GameObject body)
    {
        if (body == null || body.GetComponent<Humanoid>() == null) return;
        Transform visual = body.transform.Find("Visual");
        if (visual != null && visual.GetComponent<CharacterAnimEvent>() == null) visual.gameObject.AddComponent<CharacterAnimEvent>();
        if (body.GetComponent<Player>() != null && body.GetComponent<PlayerController>() == null) body.AddComponent<PlayerController>();
        if (body.GetComponent<Player>() != null && body.GetComponent<Skills>() == null) body.AddComponent<Skills>();
    }
}
