// Stand-in for the game's members that the Touki part calls and patches (stamina use and its status-effect cuts, sleep, the Forsaken Power and its boss stone, health/stamina regen modifiers, skill-raise modifiers): plain, single-player.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect
{
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyRaiseSkill(Skills.SkillType skill, ref float value) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
}

public partial class SEMan
{
    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaMultiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaMultiplier); }
    public void ModifyRaiseSkill(Skills.SkillType skill, ref float multiplier) { foreach (StatusEffect se in m_statusEffects) se.ModifyRaiseSkill(skill, ref multiplier); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain) { foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain); }
    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyBlockStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyDodgeStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyDodgeStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifySwimStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifySwimStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifySneakStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifySneakStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyHomeItemStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyHomeItemStaminaUsage(baseStaminaUse, ref staminaUse); }
    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse); }
}

public partial class Player
{
    private bool m_sleeping;

    public void UseStamina(float v)
    {
        if (v == 0f) return;
        m_stamina = Mathf.Clamp(m_stamina - v, 0f, Mathf.Max(m_stamina, m_maxStamina));
        m_staminaRegenTimer = 0f;
    }

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    /// <summary>The base carry weight as the status effects modify it.</summary>
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    private StatusEffect m_guardianSE;

    /// <summary>Uses the chosen Forsaken Power: its effect goes on the player; with none chosen nothing happens.</summary>
    private bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        return true;
    }

    /// <summary>The Forsaken Power the player chose at a boss stone.</summary>
    public void SetGuardianPower(StatusEffect power) => m_guardianSE = power;

    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleep) => m_sleeping = sleep;
}

public partial class Character
{
    private float m_maxAirAltitude = -10000f;
    private Vector3 m_velocity;

    private Vector3 GetBodyVelocity() => m_body != null ? m_body.linearVelocity : m_velocity;
    private void SetBodyVelocity(Vector3 velocity) { if (m_body != null) m_body.linearVelocity = velocity; else m_velocity = velocity; }

    /// <summary>The planar velocity the last motion step left: one found changed was given by something else (a dash).</summary>
    private Vector3 m_stepVelocity;

    /// <summary>Walking or running sets the body's planar velocity along the move direction, at the speed the status effects
    /// leave; a planar velocity given since the last step carries the body instead.</summary>
    private void UpdateWalking(float dt)
    {
        Vector3 given = GetBodyVelocity();
        if (new Vector3(given.x, 0f, given.z) != m_stepVelocity) return;
        Vector3 planar = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        float speed = m_run ? m_runSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, planar);
        Vector3 walk = CanMove() && planar.sqrMagnitude > 0.0001f ? planar.normalized * speed * Mathf.Min(1f, m_moveDir.magnitude) : Vector3.zero;
        SetBodyVelocity(new Vector3(walk.x, GetBodyVelocity().y, walk.z));
    }

    /// <summary>Swimming speeds the body up toward the swim speed along the move direction, and lets it drift to a stop at half that rate.</summary>
    private void UpdateSwimming(float dt)
    {
        Vector3 planar = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        bool moving = CanMove() && planar.sqrMagnitude > 0.0001f;
        Vector3 target = moving ? planar.normalized * m_swimSpeed * Mathf.Min(1f, m_moveDir.magnitude) : Vector3.zero;
        Vector3 velocity = GetBodyVelocity();
        Vector3 swim = Vector3.Lerp(new Vector3(velocity.x, 0f, velocity.z), target, moving ? m_swimAcceleration : m_swimAcceleration * 0.5f);
        SetBodyVelocity(new Vector3(swim.x, velocity.y, swim.z));
    }

    /// <summary>A falling character lands back on the ground it jumped from; the highest point of its flight is kept until then.</summary>
    private void UpdateGroundContact(float dt)
    {
        if (!m_airborne) { m_maxAirAltitude = transform.position.y; return; }
        m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);
        Vector3 velocity = GetBodyVelocity();
        if (transform.position.y > m_groundHeight || velocity.y > 0f) return;
        transform.position = new Vector3(transform.position.x, m_groundHeight, transform.position.z);
        m_airborne = false;
        SetBodyVelocity(new Vector3(velocity.x, 0f, velocity.z));
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual bool IsBlocking() => m_blocking;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.0001f;
}

/// <summary>Using a bed lies the player down asleep; using it again wakes them.</summary>
public partial class Bed : Interactable
{
    public bool Interact(Humanoid human, bool repeat, bool alt)
    {
        if (repeat || !(human is Player player)) return false;
        player.SetSleeping(!player.IsSleeping());
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public static partial class VanillaPrefabs
{
    /// <summary>The prefabs of the Touki jobs: the bed is slept in, and a rune stone is read. Call after Register, before world start.</summary>
    public static void RegisterTouki(ZNetScene scene)
    {
        GameObject bed = scene.GetPrefab("bed");
        if (bed != null && bed.GetComponent<Bed>() == null) bed.AddComponent<Bed>();
        if (scene.GetPrefab("runestone") != null) return;
        var root = new GameObject("_VanillaPrefabs_Touki");
        root.SetActive(false);
        GameObject stone = Networked("runestone", root.transform);
        stone.AddComponent<BoxCollider>();
        stone.AddComponent<RuneStone>();
        scene.m_prefabs.Add(stone);
        // The start's boss stone of the first boss, with its Forsaken Power.
        GameObject bossStone = Plain("BossStone_Eikthyr", root.transform);
        BossStone eikthyr = bossStone.AddComponent<BossStone>();
        eikthyr.m_globalKey = "defeated_eikthyr";
        eikthyr.m_guardianPower = ScriptableObject.CreateInstance<StatusEffect>();
        eikthyr.m_guardianPower.name = "GP_Eikthyr";
        eikthyr.m_guardianPower.m_ttl = 300f;
        scene.m_nonNetViewPrefabs.Add(bossStone);
    }
}

/// <summary>A boss stone at the start: used once its boss is defeated (its global key set), its power becomes the player's Forsaken Power.</summary>
public partial class BossStone : MonoBehaviour, Interactable
{
    public string m_globalKey = "";
    public StatusEffect m_guardianPower;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(m_globalKey)) return false;
        player.SetGuardianPower(m_guardianPower);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>A rune stone is read with the player's Use.</summary>
public partial class RuneStone : Interactable
{
}
