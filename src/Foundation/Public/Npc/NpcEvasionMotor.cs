/*
 * Issues a short sidestep or backstep when the target starts an attack, moving through the host
 * AI's own pathing. Tick spots the start of a swing by comparing the target's attack state with
 * the previous tick, gates it on range, facing, cooldown, sight and a random roll, then holds the
 * chosen destination for a fixed window. Reset keeps _readyAt, so a cooldown survives a target
 * switch or an interrupted step.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

public sealed class NpcEvasionMotor
{
    private Character _target;
    private bool _attacking;
    private float _readyAt;
    private float _until;
    private Vector3 _destination;

    public void Reset()
    {
        _target = null;
        _attacking = false;
        _until = 0f;
    }

    /// <summary>True = a sidestep was issued this tick.</summary>
    public bool Tick(MonsterAI ai, Character body, Character target, float dt, float chance, float cooldown, float duration, float distance, bool backstep)
    {
        if (ai == null || body == null || target == null || target.IsDead() || body.IsDead()
            || body.InAttack() || body.InDodge() || body.IsStaggering() || body.IsSwimming() || !body.IsOnGround() || !body.CanMove())
        {
            Reset();
            return false;
        }

        var now = Time.time;
        if (_target != target)
        {
            // Seeding with the new target's current state keeps a swing already under way from
            // counting as a fresh start.
            Reset();
            _target = target;
            _attacking = target.InAttack();
        }

        var attacking = target.InAttack();
        var started = attacking && !_attacking;
        _attacking = attacking;

        // Hold the issued step until it arrives or its window expires.
        if (now < _until)
        {
            // Each tick of the window keeps moving; once MoveTo returns true the window closes,
            // yet this tick still reports the step.
            if (MoveTo(ai, dt, _destination, 0.3f, true))
            {
                _until = 0f;
            }

            return true;
        }

        if (!started || now < _readyAt || chance <= 0f)
        {
            return false;
        }

        var away = body.transform.position - target.transform.position;
        away.y = 0f;
        // The reach grows with the body's own radius.
        var reach = 4.5f + body.GetRadius();
        var facing = Vector3.Dot(target.transform.forward, away.normalized);
        // What the motor can act on lives in NpcEvasionRules.CanReact; vision and the
        // roll stay here.
        if (!NpcEvasionRules.CanReact(started, now >= _readyAt, true, away.sqrMagnitude, reach, facing, 0f, 1f)
            || !ai.CanSeeTarget(target))
        {
            return false;
        }

        // The cooldown is spent before the roll, so a failed roll or an unreachable destination
        // still waits out the full cooldown.
        _readyAt = now + cooldown;
        if (UnityEngine.Random.value >= chance)
        {
            return false;
        }

        // Backstep, or a side step that only commits if the ground there is navigable.
        var side = backstep ? away.normalized : Vector3.Cross(Vector3.up, away.normalized);
        if (!backstep && UnityEngine.Random.value < 0.5f)
        {
            side = -side;
        }

        _destination = body.transform.position + side * distance;
        if (!HavePath(ai, _destination))
        {
            return false;
        }

        _until = now + duration;
        MoveTo(ai, dt, _destination, 0.3f, true);
        return true;
    }

    /// <summary>
    /// Delegates to BaseAI's HavePath and MoveTo, bound once through Harmony's AccessTools by name
    /// and parameter types.
    /// </summary>
    private static readonly Func<BaseAI, Vector3, bool> HavePath =
        AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(AccessTools.Method(typeof(BaseAI), "HavePath", new[] { typeof(Vector3) }), null, true);

    private static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo =
        AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(
            AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) }), null, true);
}
