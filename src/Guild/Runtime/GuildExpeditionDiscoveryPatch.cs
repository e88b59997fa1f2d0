/*
 * After each Minimap.Explore(Vector3, float) call, asks the current guild plugin, if one exists,
 * to record an expedition discovery.
 */
using HarmonyLib;
using PRIRONOR.Guild.Kernel;

namespace PRIRONOR.Guild.Runtime {
    [HarmonyPatch(typeof(Minimap), "Explore", new System.Type[] { typeof(UnityEngine.Vector3), typeof(float) })]
    internal static class GuildExpeditionDiscoveryPatch { [HarmonyPostfix] private static void AfterExplore() { MTGuildPlugin.Current?.RecordExpeditionDiscovery(); } }
}
