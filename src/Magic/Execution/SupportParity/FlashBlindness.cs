/*
 * Stops blinded monsters from choosing targets. While a monster's character has the Blind support
 * status, the two Harmony prefixes make target updates see and hear nothing and reject any new
 * target. LoseTarget drops a monster's current target and calms it.
 */
using HarmonyLib;

namespace PRIRONOR.Magic.Execution.SupportParity
{
    internal static class FlashBlindness
    {
        /// <summary>
        /// Reads the AI's private m_character field through a Harmony field reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI,Character> AiCharacter=AccessTools.FieldRefAccess<BaseAI,Character>("m_character");
        internal static void LoseTarget(Character character)
        {
            var monster=character!=null?character.GetComponent<MonsterAI>():null;
            if(monster!=null)PRIRONOR.Foundation.Public.Npc.NpcTargetRequests.Clear(monster,PRIRONOR.Foundation.Public.Npc.NpcAlertChange.Calm,true);
        }
        internal static bool IsBlind(BaseAI ai)
        {
            var actor=ai!=null?AiCharacter(ai):null;
            var manager=actor!=null?actor.GetSEMan():null;
            return manager!=null&&manager.HaveStatusEffect(SupportStatusEffects.Hash(SupportStatusKind.Blind));
        }
    }

    [HarmonyPatch(typeof(MonsterAI),"UpdateTarget")]
    internal static class FlashBlindTargetPatch
    {
        private static bool Prefix(MonsterAI __instance,ref bool canHearTarget,ref bool canSeeTarget)
        {
            if(!FlashBlindness.IsBlind(__instance))return true;
            // Returning false skips the original update, with both senses reported as off.
            canHearTarget=false;canSeeTarget=false;return false;
        }
    }

    [HarmonyPatch(typeof(MonsterAI),"SetTarget",new[]{typeof(Character)})]
    internal static class FlashBlindSetTargetPatch
    {
        // Skipping the original leaves the current target unchanged while blind.
        private static bool Prefix(MonsterAI __instance) { return !FlashBlindness.IsBlind(__instance); }
    }
}
