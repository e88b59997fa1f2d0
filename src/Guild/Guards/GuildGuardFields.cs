/*
 * Gives guard code two shortcuts around a MonsterAI: assigning a combat target through accessors
 * cached from ValheimAi, and clearing the target by passing the AI to NpcTargetRequests with a
 * calm alert change.
 */
using HarmonyLib;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Guild.Guards
{
    /// <summary>
    /// Cached accessors for assigning and clearing a guard's combat target.
    /// </summary>
    internal static class GuildGuardFields
    {
        internal static void AssignTarget(MonsterAI ai, Character target)
        {
            // Null input, or a target the AI already holds, returns early, so repeated calls do
            // not raise another alert.
            if (ai == null || target == null || Target(ai) == target) return;
            Target(ai) = null;
            SetTarget(ai, target);
            ai.Alert();
        }

        internal static void ClearTarget(MonsterAI ai)
        {
            if (ai == null) return;
            NpcTargetRequests.Clear(ai, NpcAlertChange.Calm, false);
        }

        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            ValheimAi.TargetCreature;
        private static readonly System.Action<MonsterAI, Character> SetTarget =
            ValheimAi.SetTarget;
    }
}
