using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

public static class NpcLineOfFire
{
    // Solid layers: shots stop on these, not on characters.
    private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    /// <summary>
    /// Shared buffer: not safe for concurrent calls, and overwritten on every call.
    /// </summary>
    private static readonly List<Character> LineNearby = new List<Character>();

    /// <summary>Nothing solid between the actor's eye and the target's centre.</summary>
    public static bool CanSee(Character actor, Character target)
    {
        var eye = actor.GetEyePoint();
        var to = target.GetCenterPoint() - eye;
        var distance = to.magnitude;
        // Targets under 0.5 m away count as seen; the ray stops 0.6 m short so the target's own
        // collider does not block it.
        return distance < 0.5f || !Physics.Raycast(eye, to / distance, distance - 0.6f, SightMask, QueryTriggerInteraction.Ignore);
    }

    // The sight mask skips characters, so an ally in the lane is found by walking the neighbours.
    /// <summary>An ally sits on the segment between the eyes, within body width of it.</summary>
    public static bool AllyInLine(Character actor, Character target)
    {
        var from = actor.GetEyePoint();
        var to = target.GetCenterPoint();
        // Half the segment plus body width and 2 m of slack, gathered around the midpoint; for a
        // 10 m shot that is a 7.7 m radius.
        var reach = (to - from).magnitude * 0.5f + 0.7f + 2f;
        NpcNeighborhood.Gather((from + to) * 0.5f, reach, LineNearby);
        for (var i = 0; i < LineNearby.Count; i++)
        {
            var other = LineNearby[i];
            // Enemies of the actor are not allies and never block.
            if (other == null || other == actor || other == target || other.IsDead() || BaseAI.IsEnemy(actor, other))
            {
                continue;
            }

            var at = other.GetCenterPoint();
            if (NpcLineOfFireRules.Blocks(from.x, from.y, from.z, to.x, to.y, to.z, at.x, at.y, at.z, 0.7))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Null actor or target is never clear; the cheap null test runs before the raycast and the
    /// neighbour walk.
    /// </summary>
    public static bool Clear(Character actor, Character target) =>                      actor != null && target != null && CanSee(actor, target) && !AllyInLine(actor, target);
}
