// Stand-in for the game's members that the Touki part calls and patches (stamina use and its status-effect cuts, sleep, health/stamina regen modifiers, skill-raise modifiers): plain, single-player.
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
    }

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    /// <summary>The base carry weight as the status effects modify it.</summary>
    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public bool IsSleeping() => m_sleeping;
    public void SetSleeping(bool sleep) => m_sleeping = sleep;
}

public partial class Character
{
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual bool IsBlocking() => m_blocking;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.0001f;
}
