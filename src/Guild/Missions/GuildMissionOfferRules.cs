/*
 * Scores and ranks the mission offers for one board. Select drops missions whose rank or
 * world-progress range excludes the context, that touch no nearby biome, or that are out of season
 * without permission. Each remaining mission gets a score summed from locality, season and
 * progression. Offers are inserted in descending order, with a hash of world, board, day and
 * season as the tie-break so that boards differ deterministically, and the list is cut to the
 * requested size only at the end.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Guild.Missions
{
    public readonly struct GuildMissionOffer
    {
        public GuildMissionDefinition Mission { get; }
        public GuildOfferReason Reason { get; }
        public GuildOfferSignals Signals { get; }
        public int Score { get; }
        public int LocalityScore { get; }
        public int SeasonScore { get; }
        public int ProgressionScore { get; }
        /// <summary>
        /// A value from 0 to 9 produced by StableTieBreak; travel contracts built by the executable
        /// offer rules use 0.
        /// </summary>
        internal int StableTieBreak { get; }

        internal GuildMissionOffer(
            GuildMissionDefinition mission,
            GuildOfferReason reason,
            GuildOfferSignals signals,
            int localityScore,
            int seasonScore,
            int progressionScore,
            int stableTieBreak)
        {
            Mission = mission;
            Reason = reason;
            Signals = signals;
            LocalityScore = localityScore;
            SeasonScore = seasonScore;
            ProgressionScore = progressionScore;
            // Score is fixed at construction as the sum of the three parts, e.g. 100 locality + 40
            // season + 9 progression = 149.
            Score = localityScore + seasonScore + progressionScore;
            StableTieBreak = stableTieBreak;
        }
    }

    public static class GuildMissionOfferRules
    {
        public static List<GuildMissionOffer> Select(
            IList<GuildMissionDefinition> catalog,
            GuildOfferContext context,
            int maximumOffers)
        {
            var offers = new List<GuildMissionOffer>();
            if (catalog == null || context == null || maximumOffers <= 0)
            {
                return offers;
            }

            for (var index = 0; index < catalog.Count; index++)
            {
                var mission = catalog[index];
                if (mission == null
                    || !mission.IsValid
                    || context.PlayerRank < mission.MinimumRank
                    || context.PlayerRank > mission.MaximumRank
                    || context.WorldProgress < mission.MinimumWorldProgress
                    || context.WorldProgress > mission.MaximumWorldProgress)
                {
                    continue;
                }

                bool destinationLocal = IsDestinationLocal(mission, context);
                bool originLocal = IsOriginLocal(mission, context);
                // An offer is local when its destination is nearby, or when it has no destination
                // and one of its local biomes is nearby; a mission with a distant destination but
                // a nearby local biome still passes the next check as a travel offer.
                bool local = destinationLocal || (string.IsNullOrEmpty(mission.DestinationBiome) && originLocal);
                bool preferredSeason = mission.IsPreferredIn(context.Season);
                if (!local && !originLocal)
                {
                    continue;
                }

                if (!preferredSeason && !mission.AllowOffSeason)
                {
                    continue;
                }

                var signals = local ? GuildOfferSignals.Locality : GuildOfferSignals.Travel;
                if (preferredSeason)
                {
                    signals |= GuildOfferSignals.Season;
                }
                else
                {
                    signals |= GuildOfferSignals.OffSeason;
                }

                // Each fit is at most 11 (8 for a zero-width range plus 3 at its lower edge), so a
                // travel offer peaks at 25 + 40 + 22 = 87 and every local offer, at 100 or more,
                // ranks above every travel offer.
                int localityScore = local ? 100 : 25;
                int seasonScore = preferredSeason ? 40 : 0;
                int progressionFit = RankFit(context.PlayerRank, mission) + WorldProgressFit(context.WorldProgress, mission);
                if (progressionFit > 0)
                {
                    signals |= GuildOfferSignals.Progression;
                }

                int stableTieBreak = StableTieBreak(context, mission.Id);
                var reason = ResolveReason(local, preferredSeason, progressionFit);
                InsertSorted(offers, new GuildMissionOffer(
                    mission,
                    reason,
                    signals,
                    localityScore,
                    seasonScore,
                    progressionFit,
                    stableTieBreak));
            }

            // Trimming waits until every offer is inserted, so the kept offers are the best
            // overall rather than the first found.
            if (offers.Count > maximumOffers)
            {
                offers.RemoveRange(maximumOffers, offers.Count - maximumOffers);
            }

            return offers;
        }

        static bool IsDestinationLocal(
            GuildMissionDefinition mission,
            GuildOfferContext context)
        {
            if (string.IsNullOrEmpty(mission.DestinationBiome))
            {
                return false;
            }

            for (var index = 0; index < context.NearbyBiomes.Length; index++)
            {
                if (string.Equals(
                    mission.DestinationBiome,
                    context.NearbyBiomes[index],
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        static bool IsOriginLocal(
            GuildMissionDefinition mission,
            GuildOfferContext context)
        {
            for (var missionIndex = 0; missionIndex < mission.LocalBiomes.Length; missionIndex++)
            {
                for (var nearbyIndex = 0; nearbyIndex < context.NearbyBiomes.Length; nearbyIndex++)
                {
                    if (string.Equals(
                        mission.LocalBiomes[missionIndex],
                        context.NearbyBiomes[nearbyIndex],
                        StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Mixes world ID, board ID, day, season and mission ID in an overflow-wrapping hash and
        /// keeps the unsigned remainder mod 10, so the same inputs always give the same value from
        /// 0 to 9.
        /// </summary>
        static int StableTieBreak(GuildOfferContext context, string missionId)
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + StableStringHash(context.WorldId);
                hash = hash * 31 + StableStringHash(context.BoardId);
                hash = hash * 31 + context.WorldDay.GetHashCode();
                hash = hash * 31 + (int)context.Season;
                hash = hash * 31 + StableStringHash(missionId);
                return (int)((uint)hash % 10);
            }
        }

        /// <summary>
        /// Narrow ranges and ranks near the minimum score higher. Example: range 2-4 at rank 2
        /// gives width 2 → 6 plus position 0 → 3, a total of 9; range 0-10 at rank 5 gives 0.
        /// </summary>
        static int RankFit(int rank, GuildMissionDefinition mission)
        {
            int width = mission.MaximumRank - mission.MinimumRank;
            int position = rank - mission.MinimumRank;
            int lowerEdgeBonus = Math.Max(0, 3 - position);
            return Math.Max(0, 8 - width) + lowerEdgeBonus;
        }

        /// <summary>
        /// Uses the same formula on world progress; the two fits add up to ProgressionScore.
        /// </summary>
        static int WorldProgressFit(int progress, GuildMissionDefinition mission)
        {
            int width = mission.MaximumWorldProgress - mission.MinimumWorldProgress;
            int position = progress - mission.MinimumWorldProgress;
            int lowerEdgeBonus = Math.Max(0, 3 - position);
            return Math.Max(0, 8 - width) + lowerEdgeBonus;
        }

        static GuildOfferReason ResolveReason(
            bool local,
            bool seasonal,
            int progressionFit)
        {
            // Any non-local offer is a travel contract; a local one is a seasonal need in a
            // preferred season, otherwise a world-progress offer when it has any progression fit,
            // and otherwise a local need.
            if (!local)
            {
                return GuildOfferReason.TravelContract;
            }

            if (seasonal)
            {
                return GuildOfferReason.SeasonalNeed;
            }

            return progressionFit > 0
                ? GuildOfferReason.WorldProgress
                : GuildOfferReason.LocalNeed;
        }

        /// <summary>
        /// Hashes the characters directly instead of calling string.GetHashCode, so the result
        /// depends only on the text.
        /// </summary>
        static int StableStringHash(string value)
        {
            unchecked
            {
                int hash = 23;
                for (var index = 0; index < value.Length; index++)
                {
                    hash = hash * 31 + value[index];
                }

                return hash;
            }
        }

        /// <summary>
        /// Walks back from the end while the new offer should go before its neighbour, keeping the
        /// list sorted by score, then tie-break (both descending), then ordinal Id; an offer equal
        /// on all three goes after the existing one.
        /// </summary>
        static void InsertSorted(List<GuildMissionOffer> offers, GuildMissionOffer offer)
        {
            int position = offers.Count;
            while (position > 0 && IsBefore(offer, offers[position - 1]))
            {
                position--;
            }

            offers.Insert(position, offer);
        }

        static bool IsBefore(GuildMissionOffer candidate, GuildMissionOffer current)
        {
            if (candidate.Score != current.Score)
            {
                return candidate.Score > current.Score;
            }

            if (candidate.StableTieBreak != current.StableTieBreak)
            {
                return candidate.StableTieBreak > current.StableTieBreak;
            }

            return string.CompareOrdinal(candidate.Mission.Id, current.Mission.Id) < 0;
        }
    }
}
