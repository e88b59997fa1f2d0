/*
 * Builds a flat table of bandit badge icon ids, one for each role and rank material, and maps a
 * squad role plus rank to a slot in that table. The table is rank-major: each material holds a run
 * of five entries in role order, so BuildIds and Index must keep the same layout.
 */
using System;

namespace PRIRONOR.Guild.Encounters
{
    /// Badge icon ids for marked bandits: one per squad role for every rank material.
    public static class BanditBadgeRules
    {
        private static readonly string[] Roles =
        { "npc_renegade_swordsman", "npc_renegade_tank",
          "npc_renegade_mage", "npc_renegade_healer", "npc_renegade_archer" };
        private static readonly string[] Materials =
        { "", "_copper", "_bronze", "_iron", "_silver", "_gold", "_platinum" };

        private static string[] BuildIds()
        {
            // Every role name is joined to every material, so the table always has Roles.Length
            // times Materials.Length entries, 35 here.
            var ids = new string[Roles.Length * Materials.Length];
            for (int rank = 0; rank < Materials.Length; rank++)
                for (int role = 0; role < Roles.Length; role++)
                    ids[rank * Roles.Length + role] = Roles[role] + Materials[rank];
            return ids;
        }

        /// <summary>
        /// Static initializers run in textual order, so this has to stay below Roles and Materials
        /// or BuildIds would read null arrays.
        /// </summary>
        public static readonly string[] IconIds = BuildIds();

        public static int Index(BanditSquadRole role, int rank)
        {
            int variant;
            switch (role)
            {
                case BanditSquadRole.Mage: variant = 2; break;
                case BanditSquadRole.Support: variant = 3; break;
                case BanditSquadRole.Archer: variant = 4; break;
                default: variant = role == BanditSquadRole.Front || role == BanditSquadRole.Trapper ? 1 : 0; break;
            }
            // Ranks outside 0..6 are clamped; for example Mage at rank 3 gives 3 * 5 + 2 = 17, the
            // mage entry of the fourth material.
            int safeRank = Math.Max(0, Math.Min(Materials.Length - 1, rank));
            return safeRank * Roles.Length + variant;
        }
    }
}
