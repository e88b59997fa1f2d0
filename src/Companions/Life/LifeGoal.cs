/*
 * Fourteen life goal values; None is value zero, so an unset field or default(LifeGoal) reads as
 * None.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Smooth;
using UnityEngine;
using ValheimAi = PRIRONOR.Foundation.Public.Npc.ValheimAi;

namespace PRIRONOR.Companions.Life
{
    internal enum LifeGoal
    {
        None,
        Solo,
        Patrol,
        Chat,
        Fish,
        Fire,
        Work,
        Mourn,
        Camp,
        Cook,
        Seat,
        Bed,
        Deck,
        Gather
    }
}
