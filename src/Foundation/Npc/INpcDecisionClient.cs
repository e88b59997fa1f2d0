/*
 * Internal decision client contract: settable waiting and granted flags plus a read-only alive
 * flag.
 */
using HarmonyLib;
using UnityEngine;
using ValheimAi = PRIRONOR.Foundation.Public.Npc.ValheimAi;

namespace PRIRONOR.Foundation.Npc
{
    internal interface INpcDecisionClient
    {
        bool DecisionWaiting { get; set; }
        bool DecisionGranted { get; set; }
        bool DecisionAlive { get; }
    }
}
