/*
 * Builds the built-in list of guild mission definitions. Each entry goes through the Mission
 * helper, which passes its arguments to the GuildMissionDefinition constructor in the same order
 * and derives the narrative key from the id. Each call returns a new list, so one caller can add
 * or remove entries without changing the list another caller gets. The ranks used run from 0 to 6
 * and the world-progress values from 0 to 7.
 */
namespace PRIRONOR.Guild.Missions {
    public static class GuildMissionCatalog {
        /// <summary>
        /// Holds all seven biome names. Missions that take this list as their local biomes can be
        /// offered on a board in any biome. The same array instance is passed to each of those
        /// missions instead of a fresh array per mission.
        /// </summary>
        private static readonly string[] Anywhere = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" };
        public static System.Collections.Generic.IList<GuildMissionDefinition> CreateDefaultMissions() {
            var list = new System.Collections.Generic.List<GuildMissionDefinition>();

            // Initiate: Meadows and Black Forest, short observable fetch/hunt work.
            list.Add(Mission("meadows_spring_herbs", GuildMissionType.Gather, 0, 1, new[] { "Meadows" }, "", GuildSeasonMask.Spring, false, 0, 1, 35, "Dandelion", 8));
            // The two numeric pairs differ: 0, 2 right after the type is the rank band, and 0, 2
            // after the off-season flag is the world-progress band. The last two values are the
            // objective id and how many are required.
            list.Add(Mission("meadows_summer_boars", GuildMissionType.Hunt, 0, 2, new[] { "Meadows" }, "", GuildSeasonMask.Summer, true, 0, 2, 45, "Boar", 5));
            list.Add(Mission("meadows_autumn_berries", GuildMissionType.Gather, 0, 2, new[] { "Meadows" }, "", GuildSeasonMask.Autumn, true, 0, 2, 40, "Raspberry", 8));
            // Black Forest entries in this block start at rank 1 and world progress 1, one step
            // above the Meadows entries before them.
            list.Add(Mission("blackforest_autumn_copper", GuildMissionType.Gather, 1, 3, new[] { "BlackForest" }, "", GuildSeasonMask.Autumn, true, 1, 3, 75, "CopperOre", 8));
            list.Add(Mission("blackforest_summer_resin", GuildMissionType.Gather, 1, 3, new[] { "BlackForest" }, "", GuildSeasonMask.Summer, true, 1, 3, 60, "Resin", 10));

            // Of the first block of fifteen, only this one, the Meadows herb mission, the winter
            // supplies delivery and the Mistlands seeker defense pass false for allowOffSeason.
            // Every later entry passes true.
            list.Add(Mission("swamp_winter_draugr", GuildMissionType.Hunt, 2, 4, new[] { "Swamp" }, "", GuildSeasonMask.Winter, false, 2, 5, 125, "Draugr", 6));
            list.Add(Mission("swamp_summer_guck", GuildMissionType.Gather, 2, 4, new[] { "Swamp" }, "", GuildSeasonMask.Summer, true, 2, 4, 90, "Guck", 6));
            list.Add(Mission("swamp_autumn_bloodbags", GuildMissionType.Gather, 2, 4, new[] { "Swamp" }, "", GuildSeasonMask.Autumn, true, 2, 4, 95, "Bloodbag", 5));
            // Delivery is the only type here whose local biome differs from its destination. The
            // board is in the Meadows, the destination is the Mountain, and the objective is four
            // of an item rather than a kill or a gather count.
            list.Add(Mission("mountain_winter_supplies", GuildMissionType.Delivery, 2, 4, new[] { "Meadows" }, "Mountain", GuildSeasonMask.Winter, false, 2, 5, 150, "MeadFrostResist", 4));
            // For this exploration mission, the objective id and the destination are the same
            // biome name, with a count of 1.
            list.Add(Mission("mountain_spring_expedition", GuildMissionType.Exploration, 2, 4, new[] { "Mountain" }, "Mountain", GuildSeasonMask.Spring, true, 2, 5, 120, "Mountain", 1));
            list.Add(Mission("mountain_autumn_wolves", GuildMissionType.Hunt, 2, 4, new[] { "Mountain" }, "", GuildSeasonMask.Autumn, true, 2, 5, 140, "Wolf", 5));
            // Minimum and maximum rank are both 5, so only players at exactly rank 5 fall inside
            // this band.
            list.Add(Mission("plains_autumn_lox", GuildMissionType.Hunt, 5, 5, new[] { "Plains" }, "", GuildSeasonMask.Autumn, true, 4, 7, 220, "Lox", 3));
            list.Add(Mission("plains_summer_barley", GuildMissionType.Gather, 3, 5, new[] { "Plains" }, "", GuildSeasonMask.Summer, true, 4, 7, 180, "Barley", 8));
            list.Add(Mission("mistlands_winter_seeker", GuildMissionType.Defense, 4, 6, new[] { "Mistlands" }, "", GuildSeasonMask.Winter, false, 5, 7, 300, "Seeker", 8));
            list.Add(Mission("mistlands_spring_magecaps", GuildMissionType.Gather, 4, 6, new[] { "Mistlands" }, "", GuildSeasonMask.Spring, true, 5, 7, 210, "Magecap", 8));

            // From here on, every maximum world progress is 7, the top of the range used in this
            // catalog, so these missions stay in range once their minimum progress is reached.
            list.Add(Mission("meadows_winter_wood", GuildMissionType.Gather, 0, 2, new[] { "Meadows" }, "", GuildSeasonMask.Winter, true, 0, 7, 30, "Wood", 20));
            list.Add(Mission("meadows_spring_deer", GuildMissionType.Hunt, 0, 1, new[] { "Meadows" }, "", GuildSeasonMask.Spring, true, 0, 7, 35, "Deer", 4));
            list.Add(Mission("meadows_summer_flint", GuildMissionType.Gather, 0, 1, new[] { "Meadows" }, "", GuildSeasonMask.Summer, true, 0, 7, 30, "Flint", 10));
            list.Add(Mission("meadows_autumn_necks", GuildMissionType.Hunt, 0, 1, new[] { "Meadows" }, "", GuildSeasonMask.Autumn, true, 0, 7, 35, "Neck", 5));
            list.Add(Mission("blackforest_winter_coal", GuildMissionType.Gather, 1, 3, new[] { "Meadows", "BlackForest" }, "", GuildSeasonMask.Winter, true, 0, 7, 70, "Coal", 15));
            list.Add(Mission("blackforest_spring_greydwarfs", GuildMissionType.Hunt, 1, 2, new[] { "BlackForest" }, "", GuildSeasonMask.Spring, true, 0, 7, 65, "Greydwarf", 8));
            list.Add(Mission("blackforest_summer_thistle", GuildMissionType.Gather, 1, 2, new[] { "BlackForest" }, "", GuildSeasonMask.Summer, true, 0, 7, 60, "Thistle", 6));
            list.Add(Mission("blackforest_winter_tin", GuildMissionType.Gather, 1, 3, new[] { "BlackForest" }, "", GuildSeasonMask.Winter, true, 0, 7, 70, "TinOre", 10));
            // A hunt with Anywhere as local biomes and a named destination can be accepted on any
            // board but targets the Black Forest. Gather entries below that use Anywhere pass an
            // empty destination instead.
            list.Add(Mission("blackforest_autumn_troll", GuildMissionType.Hunt, 2, 4, Anywhere, "BlackForest", GuildSeasonMask.Autumn, true, 1, 7, 160, "Troll", 1));
            list.Add(Mission("swamp_spring_leeches", GuildMissionType.Hunt, 2, 3, Anywhere, "Swamp", GuildSeasonMask.Spring, true, 1, 7, 100, "Leech", 6));
            list.Add(Mission("swamp_autumn_entrails", GuildMissionType.Gather, 2, 3, Anywhere, "", GuildSeasonMask.Autumn, true, 1, 7, 90, "Entrails", 10));
            list.Add(Mission("swamp_winter_iron", GuildMissionType.Gather, 3, 4, Anywhere, "", GuildSeasonMask.Winter, true, 2, 7, 170, "IronScrap", 15));
            list.Add(Mission("swamp_summer_abomination", GuildMissionType.Hunt, 3, 5, Anywhere, "Swamp", GuildSeasonMask.Summer, true, 2, 7, 220, "Abomination", 1));
            list.Add(Mission("mountain_winter_pelts", GuildMissionType.Gather, 3, 5, Anywhere, "", GuildSeasonMask.Winter, true, 3, 7, 180, "WolfPelt", 6));
            list.Add(Mission("mountain_spring_silver", GuildMissionType.Gather, 3, 5, Anywhere, "", GuildSeasonMask.Spring, true, 3, 7, 200, "SilverOre", 10));
            list.Add(Mission("mountain_summer_obsidian", GuildMissionType.Gather, 3, 4, Anywhere, "", GuildSeasonMask.Summer, true, 3, 7, 170, "Obsidian", 15));
            list.Add(Mission("mountain_spring_freezeglands", GuildMissionType.Gather, 3, 4, Anywhere, "", GuildSeasonMask.Spring, true, 3, 7, 160, "FreezeGland", 8));
            list.Add(Mission("mountain_autumn_drakes", GuildMissionType.Hunt, 3, 5, Anywhere, "Mountain", GuildSeasonMask.Autumn, true, 3, 7, 200, "Hatchling", 4));
            list.Add(Mission("mountain_winter_golem", GuildMissionType.Hunt, 4, 6, Anywhere, "Mountain", GuildSeasonMask.Winter, true, 3, 7, 280, "StoneGolem", 1));
            list.Add(Mission("plains_winter_loxpelt", GuildMissionType.Gather, 4, 6, Anywhere, "", GuildSeasonMask.Winter, true, 4, 7, 240, "LoxPelt", 5));
            list.Add(Mission("plains_spring_flax", GuildMissionType.Gather, 4, 5, Anywhere, "", GuildSeasonMask.Spring, true, 4, 7, 220, "Flax", 15));
            list.Add(Mission("plains_autumn_blackmetal", GuildMissionType.Gather, 4, 6, Anywhere, "", GuildSeasonMask.Autumn, true, 4, 7, 270, "BlackMetalScrap", 15));
            list.Add(Mission("plains_summer_fulings", GuildMissionType.Hunt, 4, 6, Anywhere, "Plains", GuildSeasonMask.Summer, true, 4, 7, 260, "Goblin", 8));
            list.Add(Mission("plains_summer_deathsquitos", GuildMissionType.Hunt, 4, 5, Anywhere, "Plains", GuildSeasonMask.Summer, true, 4, 7, 230, "Deathsquito", 5));
            list.Add(Mission("mistlands_summer_sap", GuildMissionType.Gather, 5, 6, Anywhere, "", GuildSeasonMask.Summer, true, 5, 7, 300, "Sap", 10));
            list.Add(Mission("mistlands_autumn_softtissue", GuildMissionType.Gather, 5, 6, Anywhere, "", GuildSeasonMask.Autumn, true, 5, 7, 290, "Softtissue", 10));
            list.Add(Mission("mistlands_spring_ticks", GuildMissionType.Hunt, 5, 6, Anywhere, "Mistlands", GuildSeasonMask.Spring, true, 5, 7, 280, "Tick", 6));
            // Rank band 6 to 6: only the highest rank used here qualifies.
            list.Add(Mission("mistlands_winter_blackcore", GuildMissionType.Gather, 6, 6, Anywhere, "", GuildSeasonMask.Winter, true, 5, 7, 340, "BlackCore", 3));
            list.Add(Mission("mistlands_autumn_gjall", GuildMissionType.Hunt, 6, 6, Anywhere, "Mistlands", GuildSeasonMask.Autumn, true, 5, 7, 380, "Gjall", 1));
            list.Add(Mission("ashlands_winter_flametal", GuildMissionType.Gather, 6, 6, Anywhere, "", GuildSeasonMask.Winter, true, 6, 7, 420, "FlametalOreNew", 10));
            list.Add(Mission("ashlands_summer_askhide", GuildMissionType.Gather, 6, 6, Anywhere, "", GuildSeasonMask.Summer, true, 6, 7, 360, "AskHide", 6));
            list.Add(Mission("ashlands_spring_asksvin", GuildMissionType.Hunt, 6, 6, Anywhere, "AshLands", GuildSeasonMask.Spring, true, 6, 7, 380, "Asksvin", 4));
            list.Add(Mission("ashlands_autumn_charred", GuildMissionType.Hunt, 6, 6, Anywhere, "AshLands", GuildSeasonMask.Autumn, true, 6, 7, 450, "Charred_Melee", 8));

            // Season masks are flags combined with bitwise OR, so this entry prefers both Summer
            // and Autumn. The next entry reuses the same objective id with a higher rank band,
            // more progress and a larger count.
            list.Add(Mission("roads_summer_bandits", GuildMissionType.Hunt, 1, 3, Anywhere, "", GuildSeasonMask.Summer | GuildSeasonMask.Autumn, true, 0, 7, 110, "MT_BarbaroNomada", 3));
            list.Add(Mission("roads_autumn_raiders", GuildMissionType.Hunt, 4, 6, Anywhere, "", GuildSeasonMask.Summer | GuildSeasonMask.Autumn, true, 3, 7, 280, "MT_BarbaroNomada", 6));
            // The preferred seasons come from the mask argument, here Spring and Summer, not from
            // the words in the id.
            list.Add(Mission("roads_spring_warlord", GuildMissionType.Hunt, 3, 6, Anywhere, "", GuildSeasonMask.Spring | GuildSeasonMask.Summer, true, 2, 7, 320, "MT_BarbaroJefe", 1));
            list.Add(Mission("lair_winter_warlord", GuildMissionType.Hunt, 3, 6, Anywhere, "", GuildSeasonMask.Autumn | GuildSeasonMask.Winter, true, 1, 7, 420, "MT_CaudilloBandido", 1));
            // Nothing here checks ids for duplicates, so each id must be unique by hand. The
            // narrative key is derived from the id and would repeat along with it.
            return list;
        }
        /// <summary>
        /// Adds only the narrative key to its arguments. For example, id meadows_spring_herbs gives
        /// the key guild_mission_meadows_spring_herbs.
        /// </summary>
        private static GuildMissionDefinition Mission(string id, GuildMissionType type, int minRank, int maxRank, string[] localBiomes, string destinationBiome, GuildSeasonMask seasons, bool allowOffSeason, int minProgress, int maxProgress, int reward, string objectiveId, int objectiveCount) {
            return new GuildMissionDefinition(id, type, minRank, maxRank, localBiomes, destinationBiome, seasons, allowOffSeason, minProgress, maxProgress, reward, objectiveId, objectiveCount, "guild_mission_" + id);
        }
    }
}
