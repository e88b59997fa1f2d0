/*
 * Describes one guild mission as an immutable record and decides whether it may be offered at all.
 * The constructor only stores its arguments, turning null strings and a null biome array into
 * empty values, so a malformed definition is kept rather than rejected and callers check IsValid
 * before using it. IsPreferredIn maps a world season onto the season bit mask, so offer and story
 * rules can test seasonality without knowing the mask layout.
 */
using System;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Guild.Missions
{
    public sealed class GuildMissionDefinition
    {
        public string Id { get; }
        public GuildMissionType Type { get; }
        public int MinimumRank { get; }
        public int MaximumRank { get; }
        public string[] LocalBiomes { get; }
        public string DestinationBiome { get; }
        public GuildSeasonMask PreferredSeasons { get; }
        public bool AllowOffSeason { get; }
        public int MinimumWorldProgress { get; }
        public int MaximumWorldProgress { get; }
        public int Reward { get; }
        public string ObjectiveId { get; }
        public int ObjectiveCount { get; }
        public string NarrativeKey { get; }

        /// <summary>
        /// True only when every rule below holds: non-blank identifiers, rank and progress ranges
        /// that start at zero or above and are ordered, a type inside the Hunt-to-Escort span of
        /// the enum, a positive objective count, no mask bits beyond the four seasons (an empty
        /// mask passes), distinct non-blank local biomes, and at least one local biome or a
        /// destination.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Id)
            && MinimumRank >= 0
            && MaximumRank >= MinimumRank
            && MinimumWorldProgress >= 0
            && MaximumWorldProgress >= MinimumWorldProgress
            && Reward >= 0
            && Type >= GuildMissionType.Hunt
            && Type <= GuildMissionType.Escort
            && !string.IsNullOrWhiteSpace(ObjectiveId)
            && ObjectiveCount > 0
            && !string.IsNullOrWhiteSpace(NarrativeKey)
            && (PreferredSeasons & ~(GuildSeasonMask.Spring | GuildSeasonMask.Summer | GuildSeasonMask.Autumn | GuildSeasonMask.Winter)) == 0
            && HasValidLocalBiomes()
            && (LocalBiomes.Length > 0 || !string.IsNullOrWhiteSpace(DestinationBiome));

        /// <summary>
        /// The objective defaults leave ObjectiveId empty and ObjectiveCount at zero, so a
        /// definition built without them is never valid.
        /// </summary>
        public GuildMissionDefinition(
            string id,
            GuildMissionType type,
            int minimumRank,
            int maximumRank,
            string[] localBiomes,
            string destinationBiome,
            GuildSeasonMask preferredSeasons,
            bool allowOffSeason,
            int minimumWorldProgress,
            int maximumWorldProgress,
            int reward,
            string objectiveId = "",
            int objectiveCount = 0,
            string narrativeKey = "")
        {
            Id = id ?? string.Empty;
            Type = type;
            MinimumRank = minimumRank;
            MaximumRank = maximumRank;
            LocalBiomes = localBiomes ?? new string[0];
            DestinationBiome = destinationBiome ?? string.Empty;
            PreferredSeasons = preferredSeasons;
            AllowOffSeason = allowOffSeason;
            MinimumWorldProgress = minimumWorldProgress;
            MaximumWorldProgress = maximumWorldProgress;
            Reward = reward;
            ObjectiveId = objectiveId ?? string.Empty;
            ObjectiveCount = objectiveCount;
            NarrativeKey = narrativeKey ?? string.Empty;
        }

        public bool IsPreferredIn(WorldSeason season)
        {
            // A season outside the four known values maps to None, so the result is false whatever
            // the mask holds.
            return (PreferredSeasons & ToMask(season)) != 0;
        }

        private bool HasValidLocalBiomes()
        {
            if (LocalBiomes == null)
            {
                return false;
            }

            for (var index = 0; index < LocalBiomes.Length; index++)
            {
                if (string.IsNullOrWhiteSpace(LocalBiomes[index]))
                {
                    return false;
                }

                // Each entry is compared with every earlier one, ignoring case, so two entries
                // that differ only in letter case count as a duplicate; the cost grows with the
                // square of the list length.
                for (var previous = 0; previous < index; previous++)
                {
                    if (string.Equals(LocalBiomes[index], LocalBiomes[previous], StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        private static GuildSeasonMask ToMask(WorldSeason season)
        {
            switch (season)
            {
                case WorldSeason.Spring: return GuildSeasonMask.Spring;
                case WorldSeason.Summer: return GuildSeasonMask.Summer;
                case WorldSeason.Autumn: return GuildSeasonMask.Autumn;
                case WorldSeason.Winter: return GuildSeasonMask.Winter;
                default: return GuildSeasonMask.None;
            }
        }
    }
}
