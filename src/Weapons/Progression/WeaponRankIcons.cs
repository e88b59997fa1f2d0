/*
 * Builds rank icon names from a weapon family word and a rank from 1 to 7; for example, the axe
 * family at rank 3 gives "weapon_rank_axe_advanced".
 */
namespace PRIRONOR.Weapons.Progression
{
    internal static class WeaponRankIcons
    {
        internal const string Sword = "sword";

        /// <summary>
        /// Indexed directly by rank; index 0 is null because rank 0 has no icon.
        /// </summary>
        private static readonly string[] RankSuffix =
        {
            null,
            "beginner",
            "intermediate",
            "advanced",
            "saint",
            "king",
            "emperor",
            "god"
        };

        internal static string Family(WeaponMasteryKind kind)
        {
            switch (kind)
            {
                case WeaponMasteryKind.Spears: return "spear";
                case WeaponMasteryKind.Clubs: return "club";
                case WeaponMasteryKind.Axes: return "axe";
                case WeaponMasteryKind.Knives: return "knives";
                case WeaponMasteryKind.Polearms: return "polearm";
                case WeaponMasteryKind.Bows: return "bow";
                case WeaponMasteryKind.Fists: return "fist";
                // Any kind outside the seven listed falls back to the sword family.
                default: return Sword;
            }
        }

        internal static string Icon(string family, int rank)
        {
            if (string.IsNullOrEmpty(family)) return null;
            // Ranks below 1 or above 7 return null instead of indexing past the table.
            if (rank < 1 || rank >= RankSuffix.Length) return null;
            return "weapon_rank_" + family + "_" + RankSuffix[rank];
        }
    }
}
