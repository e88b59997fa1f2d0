/*
 * Prefab names for the hearth, the four villager roles and the alarm bell, kept as const strings.
 */
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Villages.World
{
    /// <summary>Registered prefab names.</summary>
    internal static class VillagePrefabNames
    {
        /// <summary>
        /// The _v2 suffix is part of this name; none of the other entries carries a suffix.
        /// </summary>
        internal const string Hearth = "MT_Village_Hearth_v2";
        internal const string Farmer = "MT_Village_Farmer";
        internal const string Woodcutter = "MT_Village_Woodcutter";
        internal const string Elder = "MT_Village_Elder";
        internal const string Innkeeper = "MT_Village_Innkeeper";
        internal const string AlarmBell = "MT_Village_AlarmBell";
    }
}
