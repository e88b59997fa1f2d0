using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Orsted's AI reads its current target through the shared layer and changes it only
    /// through target requests.
    /// </summary>
    internal static class OrstedAiFields
    {
        /// <summary>
        /// A request is sent only when the target actually changes, so repeated calls with the
        /// current target add no alert.
        /// </summary>
        internal static void AssignTarget(MonsterAI ai, Character target)
        {
            if (ai == null || target == null || Target(ai) == target) return;

            NpcTargetRequests.Set(ai, target, NpcAlertChange.Alert);
        }

        internal static void ClearTarget(MonsterAI ai)
        {
            if (ai == null) return;
            NpcTargetRequests.Clear(ai, NpcAlertChange.Calm, false);
        }

        /// <summary>
        /// Read-only view of the AI's current creature target through the shared accessor; writes
        /// go through target requests.
        /// </summary>
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            ValheimAi.TargetCreature;
    }
}
