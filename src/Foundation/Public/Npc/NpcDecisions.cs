/*
 * Lets other code prompt one npc, or every npc near a point, to re-decide now through its
 * registered arbitrator.
 */
using PRIRONOR.Foundation.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>Ask npcs to choose the action they believe is best now.</summary>
public static class NpcDecisions
{
    /// <summary>
    /// Does nothing when the actor is null, has no MonsterAI, or no arbitrator is registered under
    /// that instance id.
    /// </summary>
    public static void Request(Character actor)
    {
        var ai = actor != null ? actor.GetComponent<MonsterAI>() : null;
        if (ai != null && NpcArbitratorRegistry.TryGet(ai.GetInstanceID(), out var arbitrator)
            && arbitrator != null)
        {
            arbitrator.RequestDecision();
        }
    }

    public static void RequestNear(Vector3 centre, float radius) =>                      NpcArbitratorRegistry.RequestNear(centre, radius);
}
