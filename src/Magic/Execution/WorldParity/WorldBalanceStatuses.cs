/*
 * Status effects applied by the world spells. WorldLightStatus counts its rank from the skill
 * level and, while the owner is falling, cancels part of gravity and caps the fall speed. The
 * Steps and Sprint effects scale movement. The landing family cancels fall damage until the
 * character touches ground, water or an attachment, then expires a moment later. Paralysis zeroes
 * speed and jump, and a Harmony prefix on StartAttack stops attacks while it is present.
 */
using HarmonyLib;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Spells;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Kernel;
using PRIRONOR.Magic.Presentation.Utility;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity;

internal sealed class WorldLightStatus : StatusEffect
{
    /// <summary>
    /// Rank runs from 0 to 6 and sets every bonus below.
    /// </summary>
    private int _rank;
    private Rigidbody _body;
    public override void Setup(Character character) { base.Setup(character); if (character.IsOwner()) GravityVisuals.Gravity(character, m_ttl, .65f); }
    internal static float Seconds(int rank) { return GravitySpellRules.LightSeconds(rank); }
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        // Rank is the rounded skill level minus one, clamped. Skill 3.4 gives rank 2, skill 0.3
        // gives 0, and skill 10 gives 6.
        base.SetLevel(itemLevel, skillLevel); _rank = Mathf.Clamp(Mathf.RoundToInt(skillLevel) - 1, 0, 6);
    }
    /// <summary>
    /// Fraction of gravity cancelled while falling: 0.45 at rank 0, up to 0.75 at rank 6.
    /// MaxFallSpeed goes from 7 down to 4 over the same range.
    /// </summary>
    private float GravityCancel { get { return .45f + .05f * _rank; } }
    private float MaxFallSpeed { get { return 7 - .5f * (float)_rank; } }
    /// <summary>
    /// Carry bonus runs from +60 at rank 0 to +240 at rank 6. The jump factor runs from 1.15 to
    /// 1.33.
    /// </summary>
    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += 60 + 30 * _rank; }
    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { jump *= 1.15f + .03f * _rank; }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage = 0; }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // Only the owning client alters physics, and only while the character is airborne.
        if (m_character == null || !m_character.IsOwner() || m_character.IsOnGround()) return;
        if (_body == null) _body = m_character.GetComponent<Rigidbody>();
        if (_body == null) return;
        // Rising motion is left alone. When descending, part of gravity is added back and the
        // result is capped. At rank 0, a downward speed of 10 becomes −7 after the cap.
        var velocity = _body.linearVelocity;
        if (velocity.y >= 0) return;
        velocity.y = Mathf.Max(velocity.y + Physics.gravity.magnitude * GravityCancel * dt, -MaxFallSpeed);
        _body.linearVelocity = velocity;
    }
}

internal sealed class WorldStepsStatus : StatusEffect
{
    public override void Setup(Character character) { base.Setup(character); if (character.IsOwner()) GravityVisuals.WindFeet(character, m_ttl); }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed *= MagicMovementSettings.WindStepSpeed; }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage = 0; }
}

internal sealed class WorldSprintStatus : StatusEffect
{
    private float _leaves;
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed *= MagicMovementSettings.SprintSpeed; }
    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { jump *= MagicMovementSettings.SprintJump; }
    public override void UpdateStatusEffect(float dt)
    {
        // _leaves is a countdown, so a leaf puff is spawned at most every 0.2 s.
        base.UpdateStatusEffect(dt); if (m_character == null || (_leaves -= dt) > 0) return; _leaves = .2f;
        ElementalVfxRpc.LocalLeaves(m_character.transform.position + Vector3.up * .15f, Vector3.up, 1.2f, 3);
    }
}

internal class WorldLandingStatus : StatusEffect
{
    /// <summary>
    /// Once _landed is set, updates stop doing work, and the earlier ttl change ends the effect
    /// 0.15 s later.
    /// </summary>
    private bool _landed;
    private float _leaves;
    /// <summary>
    /// Subclasses return false to keep the fall-damage and landing logic without the leaf trail.
    /// </summary>
    protected virtual bool Leaves { get { return true; } }
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage = 0; }
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt); if (_landed || m_character == null) return;
        if (Leaves && (_leaves -= dt) <= 0)
        {
            _leaves = .08f;
            var velocity = m_character.GetVelocity();
            // Leaves trail opposite the current velocity, or point up when the character is almost
            // still (squared speed ≤ 0.1).
            ElementalVfxRpc.LocalLeaves(m_character.transform.position + Vector3.up * .6f, velocity.sqrMagnitude > .1f ? -velocity.normalized : Vector3.up, 2f, 6);
        }
        if (MagicSideEffectRules.HasLanded(m_time, m_character.IsOnGround() || m_character.IsSwimming() || m_character.IsAttached())) { _landed = true; m_ttl = m_time + .15f; }
    }
}

internal sealed class WorldLevitatingStatus : StatusEffect
{
    public override void ModifyFallDamage(float baseDamage, ref float damage) { damage = 0f; }
}

internal sealed class WorldFlightLandingStatus : WorldLandingStatus
{
    protected override bool Leaves { get { return false; } }
}

internal sealed class WorldEarthFallStatus : WorldLandingStatus
{
    protected override bool Leaves { get { return false; } }
}

internal sealed class WorldParalysisStatus : StatusEffect
{
    /// <summary>
    /// The skill level is kept so that Setup, which may run after SetLevel, can recompute the
    /// duration for the right character. In SetLevel a null m_character counts as not a Player.
    /// </summary>
    private float _requested;
    public override void SetLevel(int itemLevel, float skillLevel) { base.SetLevel(itemLevel, skillLevel); _requested = skillLevel; m_ttl = MagicSideEffectRules.ParalysisSeconds(_requested, m_character is Player); }
    public override void Setup(Character character) { base.Setup(character); m_ttl = MagicSideEffectRules.ParalysisSeconds(_requested, character is Player); if (character.IsOwner()) CharacterMagicVisuals.Electric(character, m_ttl); }
    public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { speed = 0; }
    public override void ModifyJump(Vector3 baseJump, ref Vector3 jump) { jump = Vector3.zero; }
}

[HarmonyPatch(typeof(Humanoid), "StartAttack")]
internal static class WorldParalysisAttackPatch
{
    /// <summary>
    /// The prefix sets the result to false and returns false, which skips StartAttack while the
    /// paralysis effect is present.
    /// </summary>
    private static bool Prefix(Humanoid __instance, ref bool __result)
    { if (__instance == null || !__instance.GetSEMan().HaveStatusEffect(WorldStatusEffects.ParalysisHash)) return true; __result = false; return false; }
}
