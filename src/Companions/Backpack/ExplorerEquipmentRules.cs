/*
 * Maps a progression stage to a fixed seven-item explorer loadout by indexing a table of
 * prefab-name rows. The stage first goes through EquipmentRules.ClampStage, so the table must have
 * a row for every value that method can return.
 */
namespace PRIRONOR.Companions.Backpack
{
    // 役目: stage から、冒険家の装備を決める。
    internal static class ExplorerEquipmentRules
    {
        // 索引は段で、値は [弓, 矢, 小刀, 兜, 胴, 脛, 外套]。
        internal static string[] Loadout(int stage)
        {
            // Returns the shared row array itself, not a copy. A caller that writes into the
            // result changes the loadout for every later call at that stage.
            return Stages[EquipmentRules.ClampStage(stage)];
        }

        /// <summary>
        /// There are eight rows, index 0 to 7, and each keeps the slot order given above Loadout. A
        /// new row must list exactly seven names in that order. Later rows repeat earlier pieces
        /// when a slot does not change, for example the Fenring armour in rows 4 to 6.
        /// </summary>
        private static readonly string[][] Stages = new[]
        {
            new[] { "BowFineWood", "ArrowFlint",  "KnifeFlint",  "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "BowFineWood", "ArrowBronze", "KnifeCopper", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "BowFineWood", "ArrowIron",   "KnifeChitin", "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "BowHuntsman", "ArrowIron",   "KnifeChitin", "HelmetRoot",         "ArmorRootChest",         "ArmorRootLegs",         "CapeLox" },
            new[] { "BowHuntsman", "ArrowSilver", "KnifeSilver", "HelmetFenring",      "ArmorFenringChest",      "ArmorFenringLegs",      "CapeWolf" },
            new[] { "BowDraugrFang", "ArrowNeedle", "KnifeBlackMetal", "HelmetFenring", "ArmorFenringChest",      "ArmorFenringLegs",      "CapeWolf" },
            new[] { "BowSpineSnap", "ArrowCarapace", "KnifeSkollAndHati", "HelmetFenring", "ArmorFenringChest",    "ArmorFenringLegs",      "CapeFeather" },
            new[] { "BowAshlands", "ArrowCharred", "KnifeSkollAndHati", "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "CapeAsksvin" },
        };
    }
}
