/*
 * Nine guide signal values; None is value zero, so a default GuideSignal carries no signal.
 */
using HarmonyLib;
using PRIRONOR.Eyes.Identification;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;
using ValheimAi = PRIRONOR.Foundation.Public.Npc.ValheimAi;

namespace PRIRONOR.Companions.Travel
{
    public enum GuideSignal
    {
        None,
        Direction,
        Stop,
        Regroup,
        Danger,
        Found,
        Farewell,
        NeedBoat,
        Swim
    }
}
