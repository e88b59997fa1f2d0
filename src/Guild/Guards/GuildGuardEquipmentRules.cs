/*
 * Maps a guard occupation and a world progress value to the item prefab names of its uniform. The
 * rank is the progress clamped to 0..8. Weapons come from occupation tables with the tier capped
 * at 3, or at 4 for Captain and Master. Armour comes from a nine-row table searched downward until
 * every piece resolves, and a cape is appended last. Names are checked through the ItemExists
 * callback; when it is unset they are returned unchecked, using the first alias.
 */
using System;

namespace PRIRONOR.Guild.Guards
{
    public static class GuildGuardEquipmentRules
    {
        /// <summary>
        /// Equals the last index of the nine-row armour tables.
        /// </summary>
        public const int MaxTier = 8;

        /// <summary>
        /// Installed by GuildGuardEquipment; while null, no name is checked against loaded prefabs.
        /// </summary>
        internal static Func<string, bool> ItemExists;

        /// <summary>
        /// One row per rank 0 to 8 in helmet, chest, legs order; '|' separates alternative prefab
        /// names tried left to right.
        /// </summary>
        private static readonly string[][] Armor =
        {
            new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
            new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" },
            new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" },
            new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
            new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" },
            new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" },
            new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" },
            new[] { "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs|ArmorDeepNorthHeavyLegs" }
        };
        /// <summary>
        /// Same layout as Armor, used only for the Archer occupation.
        /// </summary>
        private static readonly string[][] ArcherArmor =
        {
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" },
            new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" },
            new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" },
            new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs|ArmorDeepNorthMediumLegs" }
        };
        /// <summary>
        /// Weapon rows are indexed by the capped weapon tier computed in Uniform, not by the full
        /// rank.
        /// </summary>
        private static readonly string[][] InfantryWeapons =
        {
            new[] { "SwordSilver", "ShieldSilver" },
            new[] { "SwordSilver", "ShieldSilver" },
            new[] { "SwordBlackmetal", "ShieldBlackmetal" },
            new[] { "SwordBlackmetal", "ShieldBlackmetal" },
            new[] { "SwordBlackmetal", "ShieldSilver" }
        };
        private static readonly string[][] ArcherWeapons =
        {
            new[] { "BowHuntsman", "ArrowSilver", "KnifeSilver" },
            new[] { "BowHuntsman", "ArrowSilver", "KnifeSilver" },
            new[] { "BowDraugrFang", "ArrowSilver", "KnifeSilver" },
            new[] { "BowDraugrFang", "ArrowSilver", "KnifeSilver" },
            new[] { "BowDraugrFang", "ArrowSilver", "KnifeSilver" }
        };
        private static readonly string[][] CaptainWeapons =
        {
            new[] { "SwordSilver", "ShieldSilver" },
            new[] { "BattleaxeCrystal" },
            new[] { "BattleaxeCrystal" },
            new[] { "SwordBlackmetal", "ShieldBlackmetal" },
            new[] { "BattleaxeCrystal" }
        };
        /// <summary>
        /// MT_ names that do not exist are replaced by SwordSilver in ResolveAvailableWeapons.
        /// </summary>
        private static readonly string[][] MasterWeapons =
        {
            new[] { "MT_EspadaCarmesi", "ShieldSilver" },
            new[] { "MT_EspadaAlada", "ShieldSilver" },
            new[] { "MT_EspadaDorada", "ShieldSilver" },
            new[] { "MT_EspadaReyDragon" },
            new[] { "MT_EspadaDiosDragon" }
        };

        public static int EquipmentTier(GuildGuardOccupation occupation,
                                        int worldTier)
        {
            // The occupation does not change the result: worldTier 12 gives 8 and -1 gives 0.
            return Math.Max(0, Math.Min(MaxTier, worldTier));
        }

        private static string[] Row(string[][] table, int tier)
        {
            // Clamps into the table's bounds, so a short table repeats its last row for higher
            // tiers.
            return table[Math.Max(0, Math.Min(table.Length - 1, tier))];
        }

        public static string[] Uniform(GuildGuardOccupation occupation,
                                       int worldTier)
        {
            int rank = EquipmentTier(occupation, worldTier);
            // Example: a Captain at rank 6 gets weapon tier 4, giving BattleaxeCrystal; Infantry
            // at rank 6 gets tier 3, giving SwordBlackmetal and ShieldBlackmetal.
            int weaponTier = Math.Min(
                rank, occupation == GuildGuardOccupation.Master ||
                      occupation == GuildGuardOccupation.Captain ? 4 : 3);
            // Any occupation other than Archer, Captain or Master falls through to the infantry
            // table.
            string[] weapons = occupation == GuildGuardOccupation.Archer
                ? Row(ArcherWeapons, weaponTier)
                : occupation == GuildGuardOccupation.Captain
                    ? Row(CaptainWeapons, weaponTier)
                    : occupation == GuildGuardOccupation.Master
                        ? ResolveAvailableWeapons(
                            Row(MasterWeapons, weaponTier))
                        : Row(InfantryWeapons, weaponTier);
            string[] armor = Armour(occupation == GuildGuardOccupation.Archer
                ? ArcherArmor : Armor, rank);
            // Weapons, then armour, then one cape; an archer gets 3 + 3 + 1 = 7 names.
            string[] result = new string[weapons.Length + armor.Length + 1];
            Array.Copy(weapons, result, weapons.Length);
            Array.Copy(armor, 0, result, weapons.Length, armor.Length);
            result[result.Length - 1] = occupation == GuildGuardOccupation.Captain ||
                occupation == GuildGuardOccupation.Master
                ? "CapeLox" : "CapeLinen";
            return result;
        }

        private static string[] Armour(string[][] table, int tier)
        {
            // Steps down from the rank; at rank 8, if neither Deep North legs alias exists, the
            // whole rank-7 row is used instead.
            for (int candidate = Math.Min(tier, table.Length - 1);
                 candidate >= 0; candidate--)
            {
                string[] pieces = table[candidate];
                string[] resolved = new string[pieces.Length];
                bool complete = true;
                for (int index = 0; index < pieces.Length && complete; index++)
                {
                    resolved[index] = Resolve(pieces[index]);
                    complete = resolved[index] != null;
                }
                if (complete) return resolved;
            }
            // Reached only if no row fully resolves; the unresolved rank-0 names are returned and
            // the caller logs and skips the missing ones.
            return table[0];
        }

        private static string Resolve(string piece)
        {
            // A name without '|' yields a single alias.
            string[] aliases = piece.Split('|');
            var exists = ItemExists;
            if (exists == null) return aliases[0];
            for (int index = 0; index < aliases.Length; index++)
                if (exists(aliases[index])) return aliases[index];
            // Null marks the piece as unavailable, which makes Armour reject the whole row.
            return null;
        }

        private static string[] ResolveAvailableWeapons(string[] desired)
        {
            var exists = ItemExists;
            if (exists == null) return desired;
            var resolved = new string[desired.Length];
            for (int index = 0; index < desired.Length; index++)
            {
                string item = desired[index];
                // Only MT_ names are substituted; other missing names pass through unchanged.
                resolved[index] = exists(item) ? item
                    : item.StartsWith("MT_", StringComparison.Ordinal)
                        ? "SwordSilver" : item;
            }
            return resolved;
        }
    }
}
