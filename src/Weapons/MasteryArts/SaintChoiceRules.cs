/*
 * Stores and checks one saint choice per weapon family in a player's string dictionary. Families
 * map to fixed keys, Load reads the stored letter, and TryChoose writes a letter only when
 * CanChoose allows it. FamilyFor maps loadout names to the family names these methods expect.
 */
using System.Collections.Generic;
namespace PRIRONOR.Weapons.MasteryArts
{
    internal static class SaintChoiceRules
    {
        /// <summary>
        /// Each family's choice is stored under KeyPrefix + family in the player's custom data, for
        /// example "PRIRONOR.Sword.SaintChoice.axe".
        /// </summary>
        internal const string KeyPrefix = "PRIRONOR.Sword.SaintChoice."; internal const float CrescentDoubleDamage = 1.35f,
            CrescentWideReach = 1.3f, DragonReach = 1.3f, ReapArea = 1.3f, AxeBounceDamage = .7f, AxeBounceRange = 6,
            AxeDeepBleed = 1.5f, CrushReach = 1.3f, CrushStagger = 1.5f, ShadowVeilSeconds = 1, ShadowStamina = 20,
            EagleQuickInterval = 3.5f, GodPierceRetention = .92f;
        internal static readonly string[] Families = { "sword", "spear", "polearm", "axe", "club", "knife", "bow" };
        /// <summary>
        /// Families is declared above, so it is initialized before this field. Keys shares its
        /// indexes, which lets Index locate each key.
        /// </summary>
        private static readonly string[] Keys = BuildKeys();
        private static string[] BuildKeys()
        {
            var keys = new string[Families.Length];
            for (int i = 0; i < Families.Length; i++) keys[i] = KeyPrefix + Families[i];
            return keys;
        }
        /// <summary>
        /// Matching is exact and case-sensitive; an unknown family returns -1.
        /// </summary>
        internal static int Index(string family) { for (int i = 0; i < Families.Length; i++) if (Families[i] == family) return i; return -1; }
        internal static string FamilyFor(string loadout)
        {
            switch (loadout)
            {
                case "weapon.swords": return "sword";
                case "weapon.spears": return "spear";
                case "weapon.polearms": return "polearm";
                case "weapon.axes": return "axe";
                case "weapon.clubs": return "club";
                case "weapon.knives": return "knife";
                case "weapon.bows": return "bow";
                default: return null;
            }
        }
        internal static SaintVariant Load(IDictionary<string, string> data, string family)
        { int i = Index(family); if (data == null || i < 0 || !data.TryGetValue(Keys[i], out var v)) return SaintVariant.None;
            // Only the exact strings "A" and "B" count; any other stored value reads as None.
            return v == "A" ? SaintVariant.A : v == "B" ? SaintVariant.B : SaintVariant.None; }
        internal static bool TryChoose(IDictionary<string, string> data, string family, SaintVariant variant, int rank, bool rested)
        { int i = Index(family); if (data == null || i < 0 || variant == SaintVariant.None || !CanChoose(rank, rested, Load(data, family))) return false;
            data[Keys[i]] = variant == SaintVariant.A ? "A" : "B"; return true; }
        /// <summary>
        /// Rank 4 or higher is needed. A first choice needs nothing more, but replacing an existing
        /// one, even with the same letter, requires rested. Example: rank 5, current A and not
        /// rested gives false.
        /// </summary>
        internal static bool CanChoose(int rank, bool rested, SaintVariant current) => rank >= 4 && (current == SaintVariant.None || rested);
    }
}
