/*
 * Times network object creation and logs ItemDrop stacks set before the drop's network view is
 * assigned; the reported-name state is cleared on each ZNet.Awake.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace PRIRONOR.Foundation.Lifecycle
{
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class NetworkSpawnTimingPatch
    {
        /// <summary>
        /// Prefix first and postfix last bracket other plugins' prefixes and postfixes, so the span
        /// includes them; the start timestamp travels through __state.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(out long __state) { __state = Stopwatch.GetTimestamp(); }
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(GameObject __result, long __state) { EntitySpawnTiming.Report("ZNetScene.CreateObject", __result, __state); }
    }
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class SpawnTimingSessionPatch { private static void Postfix() { EntitySpawnTiming.Clear(); ItemDropInitializationDiagnosticPatch.Clear(); } }

    // Vanilla code runs before the component needed for its local events.
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.SetStack))]
    internal static class ItemDropInitializationDiagnosticPatch
    {
        /// <summary>
        /// Cleared per session and capped at 128, so each prefab name logs at most once and the set
        /// stays bounded.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> View = AccessTools.FieldRefAccess<ItemDrop, ZNetView>("m_nview");
        internal static void Clear() { Reported.Clear(); }
        private static void Prefix(ItemDrop __instance)
        {
            // Destroyed instances and drops whose m_nview is already assigned are skipped; only an
            // unassigned view is reported.
            if (!__instance || View(__instance)) return;
            string name = Utils.GetPrefabName(__instance.gameObject);
            if (Reported.Count >= 128 || !Reported.Add(name)) return;
            ZLog.LogError("[MT item initialization] SetStack before ItemDrop.Awake completed: " + name + "; activeSelf=" + __instance.gameObject.activeSelf + "; activeInHierarchy=" + __instance.gameObject.activeInHierarchy + ". Check the item's prefab root and earlier Awake errors.");
        }
    }
}
