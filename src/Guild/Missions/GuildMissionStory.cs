/*
 * Builds the story text keys shown with a mission. ResolveTopic picks a topic from the mission
 * type, and for hunts and the remaining types also from which fixed objective list holds the
 * objective ID. Create seeds a hash from the mission ID and day and draws separate variant numbers
 * from it with Part. It then joins those numbers with topic and season names into localisation
 * keys, so the same mission on the same day always gets the same story.
 */
using System;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Guild.Missions
{
    public enum GuildStoryTopic
    {
        WinterStock, FoodStore, Medicine, Forge, Overpopulation,
        PestControl, Threat, Supplies, Bandits, Survey
    }

    public readonly struct GuildMissionStory
    {
        public GuildStoryTopic Topic { get; }
        public string WhoKey { get; }
        public string MotiveKey { get; }
        public string SeasonKey { get; }
        public string NoteKey { get; }
        /// <summary>The guild's deterministic whole-population estimate, not a tracked-AI count.</summary>
        public int Census { get; }

        internal GuildMissionStory(GuildStoryTopic topic, string who,
            string motive, string season, string note, int census)
        {
            Topic = topic; WhoKey = who; MotiveKey = motive; SeasonKey = season;
            NoteKey = note; Census = census;
        }
    }

    public static class GuildMissionStoryRules
    {
        /// <summary>
        /// Who and motive suffixes run from 0 to VariantsPerTopic - 1, and note suffixes run from 0
        /// to Notes - 1.
        /// </summary>
        public const int VariantsPerTopic = 3;
        public const int Notes = 6;

        static readonly string[] Wildlife = { "Boar", "Deer", "Lox", "Neck", "Hare", "Asksvin" };
        static readonly string[] Predators = { "Wolf", "Leech", "Fenring", "Ulv", "Wraith", "Deathsquito", "Tick" };
        static readonly string[] WinterGoods = { "Wood", "FineWood", "Coal", "DeerHide", "LeatherScraps", "Resin", "WolfPelt", "LoxPelt", "AskHide", "Flax" };
        static readonly string[] Remedies = { "Dandelion", "Thistle", "Guck", "Bloodbag", "Magecap", "Mushroom", "MushroomYellow", "FreezeGland", "Softtissue", "Sap" };
        static readonly string[] Ores = { "CopperOre", "TinOre", "IronScrap", "SilverOre", "BlackMetalScrap", "Copper", "Tin", "Iron", "Obsidian", "Flint", "FlametalOreNew", "BlackCore" };

        public static GuildStoryTopic ResolveTopic(GuildMissionType type, string objectiveId, WorldSeason season)
        {
            switch (type)
            {
                case GuildMissionType.Delivery: return GuildStoryTopic.Supplies;
                case GuildMissionType.Exploration: return GuildStoryTopic.Survey;
                case GuildMissionType.Defense:
                case GuildMissionType.Escort: return GuildStoryTopic.Threat;
                case GuildMissionType.Hunt:
                    // Wildlife is checked before Predators, both ignoring case, so an ID on both
                    // lists would be Overpopulation; the bandit test is case-sensitive, and
                    // anything unmatched is a Threat.
                    if (Contains(Wildlife, objectiveId)) return GuildStoryTopic.Overpopulation;
                    if (Contains(Predators, objectiveId)) return GuildStoryTopic.PestControl;
                    if (objectiveId != null && (objectiveId.StartsWith("MT_Barbaro", StringComparison.Ordinal)
                        || objectiveId == "MT_CaudilloBandido")) return GuildStoryTopic.Bandits;
                    return GuildStoryTopic.Threat;
                // Gather and any type not listed above land here; the lists are tried in this
                // order, and an unlisted objective falls back on the season.
                default:
                    if (Contains(WinterGoods, objectiveId)) return GuildStoryTopic.WinterStock;
                    if (Contains(Remedies, objectiveId)) return GuildStoryTopic.Medicine;
                    if (Contains(Ores, objectiveId)) return GuildStoryTopic.Forge;
                    return season == WorldSeason.Winter
                        ? GuildStoryTopic.WinterStock : GuildStoryTopic.FoodStore;
            }
        }

        public static GuildMissionStory Create(GuildMissionDefinition mission, long day)
        {
            if (mission == null) throw new ArgumentNullException(nameof(mission));
            // The season comes from the day clamped at zero, while Seed below uses the raw day, so
            // negative days share day 0's season but draw different variants.
            var season = WorldCalendarRules.GetDate(day < 0 ? 0 : day, 20).Season;
            var topic = ResolveTopic(mission.Type, mission.ObjectiveId, season);
            var seed = Seed(mission.Id, day);
            var topicName = TopicName(topic);
            // Only the two population topics get a census: ObjectiveCount times 4 plus a draw from
            // 0 to 4, e.g. 3 targets with a draw of 2 give 3 × 6 = 18; other topics report 0.
            var census = topic == GuildStoryTopic.Overpopulation
                || topic == GuildStoryTopic.PestControl
                    ? mission.ObjectiveCount * (4 + Part(seed, 4, 5)) : 0;
            // Each key uses its own part number, with the census using 4, so the draws vary
            // independently; e.g. PestControl with a who draw of 2 yields
            // "guild_story_who_pests_2".
            return new GuildMissionStory(topic,
                "guild_story_who_" + topicName + "_" + Part(seed, 1, VariantsPerTopic),
                "guild_story_motive_" + topicName + "_" + Part(seed, 2, VariantsPerTopic),
                "guild_story_season_" + SeasonName(season),
                "guild_story_note_" + Part(seed, 3, Notes), census);
        }

        public static string TopicName(GuildStoryTopic topic)
        {
            switch (topic)
            {
                case GuildStoryTopic.WinterStock: return "winter";
                case GuildStoryTopic.FoodStore: return "food";
                case GuildStoryTopic.Medicine: return "medicine";
                case GuildStoryTopic.Forge: return "forge";
                case GuildStoryTopic.Overpopulation: return "overpopulation";
                case GuildStoryTopic.PestControl: return "pests";
                case GuildStoryTopic.Threat: return "threat";
                case GuildStoryTopic.Supplies: return "supplies";
                case GuildStoryTopic.Bandits: return "bandits";
                default: return "survey";
            }
        }

        public static string SeasonName(WorldSeason season)
        {
            switch (season)
            {
                case WorldSeason.Spring: return "spring";
                case WorldSeason.Summer: return "summer";
                case WorldSeason.Autumn: return "autumn";
                default: return "winter";
            }
        }

        /// <summary>
        /// Folds each ID character in by xor and then multiply, then xors in the day times a
        /// constant, all with overflow wrapping; a null ID leaves only the day's part.
        /// </summary>
        public static int Seed(string id, long day)
        {
            unchecked
            {
                var hash = (int)2166136261;
                if (id != null)
                {
                    for (var index = 0; index < id.Length; index++)
                        hash = (hash ^ id[index]) * 16777619;
                }
                return hash ^ (int)(day * 2654435761L);
            }
        }

        public static int Part(int seed, int part, int count)
        {
            // Counts of one or fewer return 0, which also keeps the modulo below from dividing by
            // zero.
            if (count <= 1) return 0;
            unchecked
            {
                // Scales seed and part by different constants so each part number draws
                // differently from one seed, folds the high bits down with the shift, and reduces
                // the unsigned value to 0..count-1.
                var hash = seed * unchecked((int)0x85ebca77)
                    + part * unchecked((int)0xc2b2ae3d);
                hash ^= (int)((uint)hash >> 13);
                return (int)((uint)hash % (uint)count);
            }
        }

        static bool Contains(string[] values, string id)
        {
            for (var index = 0; index < values.Length; index++)
            {
                if (string.Equals(values[index], id, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
