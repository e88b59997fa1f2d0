using System;
using System.Collections.Generic;
using PRIRONOR.Companions.Party;
using PRIRONOR.Foundation.Public.Npc;
using Object = UnityEngine.Object;

namespace PRIRONOR.Companions.Public;

/// <summary>Read-only travel data for other NPC frameworks. Public API types do not name PRIRONOR.Companions internals.</summary>
public static class NpcTravelApi
{
    /// <summary>
    /// Followers are appended; the caller's list is not cleared first.
    /// </summary>
    public static void Collect(Player leader, List<Character> followers)
    {
        if (leader == null || followers == null)
        {
            return;
        }

        List<Runtime.CompanionNpc> loaded = PartyRoster.Instance.Loaded;
        for (int i = 0; i < loaded.Count; i++)
        {
            Runtime.CompanionNpc companion = loaded[i];
            // Only living bodies following this leader's player id are added.
            if (companion != null && companion.Following && companion.LeaderId == leader.GetPlayerID() && companion.Body != null && !companion.Body.IsDead())
            {
                followers.Add(companion.Body);
            }
        }
    }

    public static bool IsFollowing(Character actor, long leaderId)
    {
        Runtime.CompanionNpc companion = PartyRoster.Instance.Of(actor);
        return companion != null && companion.Following && companion.LeaderId == leaderId;
    }

    /// <summary>Tells a companion that another framework has moved it from one point to another.</summary>
    public static void Arrived(Character actor, UnityEngine.Vector3 from, UnityEngine.Vector3 destination)
    {
        Runtime.CompanionNpc companion = PartyRoster.Instance.Of(actor);
        // Actors that are not loaded companions are ignored.
        companion?.OnCircleArrival(from, destination);
    }
}
