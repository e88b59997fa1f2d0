namespace PRIRONOR.Companions.Runtime;

using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

/// <summary>
/// Runs the shared melee motor's survival steps for a companion. A following or anchored
/// companion guards its destination; any other guards its own position.
/// </summary>
internal sealed class CompanionSurvival
{
    private readonly CompanionNpc _owner;
    private readonly NpcMeleeMotor _motor;

    internal CompanionSurvival(CompanionNpc owner, NpcMeleeMotor motor)
    {
        _owner = owner;
        _motor = motor;
    }

    internal bool Tick(MonsterAI ai, Character target, float dt, NpcMeleeTuning tuning)
    {
        var body = _owner.Body;
        if (body == null || ai == null || _motor == null) return false;
        var guarding = _owner.Following || _owner.Anchored;
        // A free companion guards wherever it currently stands.
        var guardPoint = guarding ? _owner.Destination() : _owner.transform.position;
        return _motor.TickSurvival(ai, body, target, dt, tuning, guarding, guardPoint);
    }

    internal void Reset() => _motor?.Reset(null);
}
