using System;

namespace PRIRONOR.Companions.UI
{
    /// <summary>
    /// Maps an adventurer's identity (role · rank) onto one of the per-material badge glyphs.
    /// Rank is read on the material ladder.
    /// </summary>
    internal static class CompanionBadgeRules
    {
        private static readonly string[] Roles =
        {
            "npc_guild_swordsman", "npc_guild_tank",    "npc_guild_mage",      "npc_guild_healer",
            "npc_guild_archer",    "npc_guild_explorer"
        };

        // Rank ladder = material ladder. "" is the plain base.
        private static readonly string[] Materials = { "", "_copper", "_bronze", "_iron", "_silver", "_gold", "_platinum" };

        // The order matters: index = material * RoleCount + role.
        internal static readonly string[] IconIds = BuildIds();
        /// <summary>
        /// Out-of-range roles give -1; rank is clamped into 0..6, so rank 9 reads as platinum and
        /// rank -2 as the plain base. Example: role 2, rank 3 gives 3 * 6 + 2 = 20.
        /// </summary>
        internal static int Index(int role, int rank)
            => role < 0 || role >= Roles.Length ? -1 : Math.Max(0, Math.Min(Materials.Length - 1, rank)) * Roles.Length + role;

        internal static string IconId(int role, int rank)
        {
            int i = Index(role, rank);
            // A -1 index means an unknown role and yields null rather than throwing.
            return i < 0 ? null : IconIds[i];
        }

        private static string[] BuildIds()
        {
            // Six roles times seven materials gives 42 ids, laid out material-major to match
            // Index.
            string[] r = new string[Roles.Length * Materials.Length];
            for (int m = 0; m < Materials.Length; m++)
            {
                for (int role = 0; role < Roles.Length; role++)
                    r[m * Roles.Length + role] = Roles[role] + Materials[m];
            }

            return r;
        }
    }
}
