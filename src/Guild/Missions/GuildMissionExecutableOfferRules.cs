/*
 * Builds a board limited to hunt and gather missions. It gets every scored offer for those
 * missions from GuildMissionOfferRules and adds travel contracts for qualifying missions that
 * scoring left out. It then sorts the whole list so that missions whose minimum rank is closest to
 * the player's rank come first. Missions two or more ranks below the player are held back, except
 * that a deterministic roll for each board and day can slot in the nearest of them.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Guild.Missions
{
    /// <summary>
    /// Board selector for executable hunt and gather objectives and their
    /// travel contracts.
    /// </summary>
    public static class GuildMissionExecutableOfferRules
    {
        const int OlderRankVariationPercent = 10;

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

            var executable = new List<GuildMissionDefinition>();
            for (var index = 0; index < catalog.Count; index++)
            {
                var mission = catalog[index];
                if (mission != null
                    && mission.IsValid
                    && (mission.Type == GuildMissionType.Hunt
                        || mission.Type == GuildMissionType.Gather))
                {
                    executable.Add(mission);
                }
            }

            // No cap is passed here, so the rank-fit sort sees every offer; the caller's limit is
            // applied only while selecting below.
            offers = GuildMissionOfferRules.Select(executable, context, int.MaxValue);
            AddTravelContracts(executable, context, offers);
            offers.Sort((left, right) => CompareRankFit(left, right, context.PlayerRank));
            bool olderRankVariation = HasOlderRankVariation(context);
            var selected = new List<GuildMissionOffer>();
            var olderRankIndex = -1;
            for (var index = 0; index < offers.Count; index++)
            {
                // A gap above one means the mission is at least two ranks below the player;
                // because the list is sorted by gap, the first such index is the closest of those
                // missions.
                if (context.PlayerRank - offers[index].Mission.MinimumRank > 1)
                {
                    if (olderRankIndex < 0)
                    {
                        olderRankIndex = index;
                    }
                    continue;
                }

                if (selected.Count < maximumOffers)
                {
                    selected.Add(offers[index]);
                }
            }

            // If every offer was held back, or there were none, the board is filled from the top
            // of the sorted list so it is not left empty when offers exist.
            if (selected.Count == 0)
            {
                for (var index = 0; index < offers.Count && selected.Count < maximumOffers; index++)
                {
                    selected.Add(offers[index]);
                }
            }
            else if (olderRankVariation && olderRankIndex >= 0 && selected.Count > 0)
            {
                if (selected.Count < maximumOffers)
                {
                    selected.Add(offers[olderRankIndex]);
                }
                else if (selected.Count > 1)
                {
                    selected.RemoveAt(selected.Count - 1);
                    selected.Add(offers[olderRankIndex]);
                }
            }

            return selected;
        }

        static int CompareRankFit(
            GuildMissionOffer left,
            GuildMissionOffer right,
            int playerRank)
        {
            // Smaller gaps sort first: with player rank 4, a minimum of 4 (gap 0) comes before a
            // minimum of 3 (gap 1). Ties go to the higher score, then the higher tie-break, then
            // the ordinal Id.
            var leftFit = playerRank - left.Mission.MinimumRank;
            var rightFit = playerRank - right.Mission.MinimumRank;
            if (leftFit != rightFit)
            {
                return leftFit.CompareTo(rightFit);
            }

            if (left.Score != right.Score)
            {
                return right.Score.CompareTo(left.Score);
            }

            if (left.StableTieBreak != right.StableTieBreak)
            {
                return right.StableTieBreak.CompareTo(left.StableTieBreak);
            }

            return string.CompareOrdinal(left.Mission.Id, right.Mission.Id);
        }

        static bool HasOlderRankVariation(GuildOfferContext context)
        {
            // Folds the board ID characters and the world day into an overflow-wrapping hash,
            // without the world ID, and picks the board and day when the unsigned hash mod 100 is
            // below 10, about one combination in ten.
            unchecked
            {
                var hash = 17;
                var boardId = context.BoardId;
                for (var index = 0; index < boardId.Length; index++)
                {
                    hash = hash * 31 + boardId[index];
                }

                hash = hash * 31 + context.WorldDay.GetHashCode();
                return (uint)hash % 100u < OlderRankVariationPercent;
            }
        }

        static void AddTravelContracts(
            List<GuildMissionDefinition> executable,
            GuildOfferContext context,
            List<GuildMissionOffer> offers)
        {
            for (var index = 0; index < executable.Count; index++)
            {
                var mission = executable[index];
                // The check runs against the growing list, so a mission that was already scored or
                // already added here is never added twice.
                if (Offered(offers, mission.Id)
                    || !QualifiesForTravel(mission, context))
                {
                    continue;
                }

                var seasonal = mission.IsPreferredIn(context.Season);
                var signals = GuildOfferSignals.Travel
                    | (seasonal
                        ? GuildOfferSignals.Season
                        : GuildOfferSignals.OffSeason);
                // Travel contracts have no locality or progression score and a zero tie-break, so
                // their Score is 40 in a preferred season and 0 otherwise.
                offers.Add(new GuildMissionOffer(
                    mission,
                    GuildOfferReason.TravelContract,
                    signals,
                    0,
                    seasonal ? 40 : 0,
                    0,
                    0));
            }
        }

        /// <summary>
        /// Unlike scored offers, this ignores nearby biomes and both maximums; only validity, type,
        /// the two minimums and the season rule must hold.
        /// </summary>
        public static bool QualifiesForTravel(
            GuildMissionDefinition mission,
            GuildOfferContext context)
        {
            return mission != null
                && context != null
                && mission.IsValid
                && (mission.Type == GuildMissionType.Hunt
                    || mission.Type == GuildMissionType.Gather)
                && context.PlayerRank >= mission.MinimumRank
                && context.WorldProgress >= mission.MinimumWorldProgress
                && (mission.IsPreferredIn(context.Season)
                    || mission.AllowOffSeason);
        }

        static bool Offered(List<GuildMissionOffer> offers, string id)
        {
            for (var index = 0; index < offers.Count; index++)
            {
                if (string.Equals(offers[index].Mission.Id, id, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
