/*
 * Chooses which travel utility, if any, an explorer NPC uses, from its situation and the readiness
 * of each ability. Escaping overrides everything. Combat or mana below TravelReserve blocks the
 * rest. A stuck explorer on an active route tries Lighten and then Impulse, and a regrouping
 * explorer with mana at or above RegroupReserve uses WindSteps.
 */
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Companions.Travel
{
    public static class ExplorerActionPolicy
    {
        public const float TravelReserve = 0.4f;
        public const float RegroupReserve = 0.6f;

        public static NpcUtility Choose(ExplorerSituation s, bool impulseReady, bool stepsReady, bool lightenReady)
        {
            if (s.Escaping) return impulseReady ? NpcUtility.Impulse : stepsReady ? NpcUtility.WindSteps : NpcUtility.None;
            if (s.InFight || s.Mana < TravelReserve) return NpcUtility.None;
            // Stuck on an active route: prefer lightening, and fall back to a short impulse.
            if (s.Stuck && (s.Activity == GuideActivity.Moving || s.Activity == GuideActivity.Regrouping || s.Activity == GuideActivity.Returning))
            {
                // A stuck explorer with nothing ready falls through to the regroup rule below.
                if (!s.LightActive && lightenReady) return NpcUtility.Lighten;
                if (impulseReady) return NpcUtility.Impulse;
            }
            if (s.Activity == GuideActivity.Regrouping && s.Mana >= RegroupReserve && stepsReady) return NpcUtility.WindSteps;
            return NpcUtility.None;
        }
    }
}
