/*
 * Pure rules for NPC fist techniques: the rank derived from NPC rank, whether a distance fits a
 * technique, its priority, and a charge count capped at three.
 */
using System;

namespace PRIRONOR.Weapons.Npc
{
    /// <summary>
    /// Player-mirrored NPC Fist rules. No Unity dependency: the AI owner
    /// supplies distances so behaviour stays testable.
    /// </summary>
    public static class NpcFistRules
    {
        public static int FistRank(int npcRank) => Math.Max(1, NpcTechniqueRules.MasteryTier(npcRank));

        /// <summary>
        /// With reach 2, fist_step fits only from 2.4 to 8, fist_air from 1.6 to 7, and fist_palm
        /// up to 3.5.
        /// </summary>
        public static bool InReach(string id, float distance, float reach) => id switch
        {
            "fist_step" => distance >= reach * 1.2f && distance <= reach + 6f,
            "fist_air" => distance >= reach * 0.8f && distance <= reach + 5f,
            "fist_palm" => distance <= reach + 1.5f,
            _ => distance <= reach,
        };

        /// <summary>
        /// At rank 2 with three charges, cadence and finale both score 5; with no charges both
        /// score 0.
        /// </summary>
        public static float Priority(int requiredRank, string id, int charges) =>
            id == "fist_cadence" ? (charges >= 3 ? requiredRank + 3 : 0f) :
            id == "fist_finale" ? (charges > 0 ? requiredRank + charges : 0f) : requiredRank;

        public static int Charges(int hits) => Math.Max(0, Math.Min(3, hits));
    }
}
