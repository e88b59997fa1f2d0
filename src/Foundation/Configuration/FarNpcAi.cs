/*
 * Two far NPC AI settings: Normal at zero, which is the default, and Saving at one.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Configuration
{
    internal enum FarNpcAi
    {
        Normal,
        Saving
    }
}
