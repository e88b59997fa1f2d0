// Stand-in for the game's members that the Weapons part calls and patches (stamina use, attack and projectile settings, animation events, weapon trails, status-effect stamina modifiers, skill factors): plain, single-player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterAnimEvent : MonoBehaviour
{
    public Character m_character;
    public Animator m_animator;
    public float m_pauseTimer;
    public float m_pauseSpeed = 1f;

    public void Speed(float speedScale) { }
    public void TrailOn() { }
    public void TrailOff() { }
    public void CustomFixedUpdate(float fixedDeltaTime) { }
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
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
}

public partial class Character
{
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => GetSkillFactor(skill);
    public virtual bool HaveStamina(float amount = 0f) => true;
    public float GetStaminaPercentage() => this is Player player ? player.GetStaminaPercentage() : 1f;
    public bool IsPVPEnabled() => this is Player player && player.IsPVPEnabled();
    public virtual bool InCutscene() => false;
    public virtual bool IsDebugFlying() => false;
    public virtual bool IsBlocking() => m_blocking;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.0001f;
    public bool InWater() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
}

public partial class Humanoid
{
    protected ItemDrop.ItemData m_ammoItem;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;
    public float GetTimeSinceLastAttack() => m_timeSinceLastAttack;
}

public partial class Player
{
    public EffectList m_perfectBlockEffect = new EffectList();

    public override float GetSkillFactor(Skills.SkillType skill) => GetSkillLevel(skill) / 100f;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public bool IsRiding() => m_doodadController is Sadle;
    public bool CanSwitchPVP() => true;
}

public partial class Attack
{
    public bool m_bowDraw;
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
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        /// <summary>Humanoid.m_unarmedWeapon stands here as the item itself, so its item data is the item.</summary>
        public ItemData m_itemData => this;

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

    public void Deserialize(ZPackage pkg) { }
}

public partial class VisEquipment
{
    public Transform m_leftHand;
    public Transform m_rightHand;
}

public partial class Tameable
{
    public void SetSaddle(bool enabled) { }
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
