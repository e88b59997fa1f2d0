/*
 * Moves one thrown knife in a straight line toward its end point at 30 units per second after a
 * start delay, following a living target's center each step. Only the authoritative side checks
 * obstacles, finishes flights and reports completion through Step's return value. Other sides only
 * advance the position.
 */
using PRIRONOR.Weapons.Presentation;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Runtime;
using UnityEngine;

namespace PRIRONOR.Weapons.Knives;

internal sealed class KnifeFanFlight
{
    internal static readonly int ObstacleMask = LayerMask.GetMask("Default", "static_solid",
        "Default_small", "piece", "terrain", "vehicle");
    internal Vector3 Position, End, Direction;
    internal Character Target;
    internal byte Mode; // 0 ground, 1 entity, 2 impact point
    internal float Delay;
    internal bool Done, Cancelled;
    private float _age;

    internal KnifeFanFlight(Vector3 origin, Vector3 end, Character target, float delay)
    {
        Position = origin; End = end; Target = target; Delay = delay;
        Mode = target != null ? (byte)1 : (byte)0;
        Direction = (end - origin).normalized;
    }

    internal bool Step(float dt, bool authoritative)
    {
        if (Done || Cancelled) return false;
        var before = _age; _age += dt;
        if (_age <= Delay) return false;
        // Only time past the delay counts. With Delay 0.1, _age going from 0.08 to 0.12 moves the
        // knife for 0.02 seconds, not 0.04.
        dt = _age - Mathf.Max(before, Delay);
        if (Target != null && !Target.IsDead()) End = Target.GetCenterPoint();
        var toward = End - Position;
        if (toward.sqrMagnitude > 0.0001f) Direction = toward.normalized;
        var next = Vector3.MoveTowards(Position, End, 30f * dt);
        // A blocked segment stops the knife at the hit point, drops its target and switches it to
        // mode 2.
        if (authoritative && Physics.Linecast(Position, next, out var hit,
            ObstacleMask, QueryTriggerInteraction.Ignore)) { Position = End = hit.point; Target = null; Mode = 2; Done = true; return true; }
        Position = next;
        if (!authoritative) return false;
        var left = End - Position;
        // A flight ends on reaching its end or after 2 seconds of travel. A timed-out knife that
        // has not arrived drops its target and becomes a ground knife at its current position.
        if (left.sqrMagnitude <= 0.0001f || _age >= Delay + 2f)
        {
            if (_age >= Delay + 2f)
            {
                left = End - Position;
                if (left.sqrMagnitude > 0.0001f) { Target = null; Mode = 0; End = Position; }
            }
            Done = true;
            return true;
        }
        return false;
    }
}
