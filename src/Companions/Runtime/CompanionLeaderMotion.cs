namespace PRIRONOR.Companions.Runtime;

using System;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Gives a companion the leader's own movement values. Every value below is read from the
/// leader when applied, and the companion's originals are kept so they can be restored.
/// </summary>
internal sealed class CompanionLeaderMotion
{
    /// <summary>
    /// Resolved by name once; if the game renames these private methods, the delegate creation
    /// throws at type load.
    /// </summary>
    private static readonly Func<Player, float> JogFactor =
        AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetJogSpeedFactor"));
    private static readonly Func<Player, float> RunFactor =
        AccessTools.MethodDelegate<Func<Player, float>>(AccessTools.Method(typeof(Player), "GetRunSpeedFactor"));

    private bool _captured;
    private float _walk;
    private float _crouch;
    private float _acceleration;
    private float _turn;
    private float _runTurn;
    private float _jump;
    private float _forwardJump;
    private float _tiredJump;
    private float _air;
    private float _swimAcceleration;
    private float _swimTurn;
    private float _swimDepth;
    private bool _canSwim;

    internal void Apply(Humanoid body, Player leader)
    {
        // The originals are captured only on the first Apply, so repeated applies never overwrite
        // them with the leader's values.
        if (!_captured)
        {
            _walk = body.m_walkSpeed;
            _crouch = body.m_crouchSpeed;
            _acceleration = body.m_acceleration;
            _turn = body.m_turnSpeed;
            _runTurn = body.m_runTurnSpeed;
            _jump = body.m_jumpForce;
            _forwardJump = body.m_jumpForceForward;
            _tiredJump = body.m_jumpForceTiredFactor;
            _air = body.m_airControl;
            _swimAcceleration = body.m_swimAcceleration;
            _swimTurn = body.m_swimTurnSpeed;
            _swimDepth = body.m_swimDepth;
            _canSwim = body.m_canSwim;
            _captured = true;
        }

        body.m_walkSpeed = leader.m_walkSpeed;
        body.m_crouchSpeed = leader.m_crouchSpeed;
        body.m_acceleration = leader.m_acceleration;
        body.m_turnSpeed = leader.m_turnSpeed;
        body.m_runTurnSpeed = leader.m_runTurnSpeed;
        body.m_canSwim = leader.m_canSwim;
        body.m_swimAcceleration = leader.m_swimAcceleration;
        body.m_swimTurnSpeed = leader.m_swimTurnSpeed;
        body.m_swimDepth = leader.m_swimDepth;

        // The leader's jump impulse, with its jump skill and status effects, is resolved now and
        // divided by the companion's own jump-skill factor, which is applied again on its jump.
        var skills = leader.GetSkills();
        // Same formula on both sides: skill factor 0.5 gives 1 + 0.5 × 0.4 = 1.2.
        var leaderJumpSkill = 1f + (skills != null ? skills.GetSkillFactor(Skills.SkillType.Jump) : 0f) * 0.4f;
        var jump = Vector3.up * (leader.m_jumpForce * leaderJumpSkill);
        leader.GetSEMan().ApplyStatusEffectJumpMods(ref jump);

        var bodySkills = body.GetSkills();
        var bodyJumpSkill = 1f + (bodySkills != null ? bodySkills.GetSkillFactor(Skills.SkillType.Jump) : 0f) * 0.4f;
        // Dividing by the companion's own factor cancels the multiplier the game applies again on
        // its jump. Leader force 10 × 1.2 = 12 with companion factor 1.1 gives 10.9, and the jump
        // lands at 12.
        body.m_jumpForce = jump.y / bodyJumpSkill;
        body.m_jumpForceForward = leader.m_jumpForceForward * leaderJumpSkill / bodyJumpSkill;
        body.m_jumpForceTiredFactor = leader.m_jumpForceTiredFactor;
        body.m_airControl = leader.m_airControl;
    }

    /// <summary>Jog pace with the leader's jog speed factor.</summary>
    internal static float JogSpeed(Player leader) => leader.m_speed * JogFactor(leader);

    /// <summary>Run pace with the leader's run speed factor.</summary>
    internal static float RunSpeed(Player leader) => leader.m_runSpeed * RunFactor(leader);

    /// <summary>
    /// Restore does nothing until Apply has run; it then clears the capture, so the next Apply
    /// records fresh originals.
    /// </summary>
    internal void Restore(Humanoid body)
    {
        if (!_captured || body == null) return;
        body.m_walkSpeed = _walk;
        body.m_crouchSpeed = _crouch;
        body.m_acceleration = _acceleration;
        body.m_turnSpeed = _turn;
        body.m_runTurnSpeed = _runTurn;
        body.m_jumpForce = _jump;
        body.m_jumpForceForward = _forwardJump;
        body.m_jumpForceTiredFactor = _tiredJump;
        body.m_airControl = _air;
        body.m_swimAcceleration = _swimAcceleration;
        body.m_swimTurnSpeed = _swimTurn;
        body.m_swimDepth = _swimDepth;
        body.m_canSwim = _canSwim;
        _captured = false;
    }
}
