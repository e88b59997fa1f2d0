/*
 * Hands MonsterAI.UpdateAI to an arbitrator registered under the component's instance id. The
 * prefix returns the arbitrator's verdict on whether vanilla runs, and the postfix calls its
 * post-update hook.
 */
using HarmonyLib;

namespace PRIRONOR.Foundation.Npc
{
    // A registered arbitrator decides whether vanilla MonsterAI runs this tick.
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class NpcAiDispatchPatch
    {
        private static bool Prefix(MonsterAI __instance, float dt)
        {
            if (__instance == null) return true;
            if (!NpcArbitratorRegistry.TryGet(__instance.GetInstanceID(), out NpcIntentArbitrator arbitrator)
                || arbitrator == null)
                return true;
            return arbitrator.OnUpdateAi(__instance, dt);
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original.
        /// </summary>
        private static void Postfix(MonsterAI __instance, float dt)
        {
            if (__instance == null) return;
            if (NpcArbitratorRegistry.TryGet(__instance.GetInstanceID(), out NpcIntentArbitrator arbitrator)
                && arbitrator != null)
                arbitrator.OnPostUpdateAi(__instance, dt);
        }
    }
}
