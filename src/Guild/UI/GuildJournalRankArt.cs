/*
 * Builds seal and badge icon ids by appending each rank letter, from F up to S, to a fixed prefix,
 * and maps a rank index to those ids.
 */
using System.Collections.Generic;
using PRIRONOR.Foundation.Public.Icons;
using UnityEngine;

namespace PRIRONOR.Guild.UI
{
    /// <summary>Seal and badge icon ids for each guild rank.</summary>
    internal static class GuildJournalRankArt
    {
        /// <summary>
        /// Static initializers run in textual order, so Ranks must stay declared above the two
        /// arrays that BuildIds fills from it.
        /// </summary>
        private static readonly string[] Ranks = { "F", "E", "D", "C", "B", "A", "S" };
        private static readonly string[] SealIcons = BuildIds("guild_rank_seal_");
        private static readonly string[] BadgeIcons = BuildIds("guild_rank_badge_");

        internal static IReadOnlyList<string> BadgeIconIds => BadgeIcons;

        /// <summary>
        /// The rank is clamped to 0..6, so -1 gives the F seal and 9 gives the S seal.
        /// </summary>
        internal static string SealIconId(int rank) =>
            SealIcons[Mathf.Clamp(rank, 0, Ranks.Length - 1)];

        internal static string BadgeIconId(int rank) =>
            BadgeIcons[Mathf.Clamp(rank, 0, Ranks.Length - 1)];

        /// <summary>
        /// Requests all 14 ids once, one seal and one badge for each of the seven ranks.
        /// </summary>
        internal static void Preload()
        {
            for (int i = 0; i < Ranks.Length; i++)
            {
                IconService.GetIcon(SealIcons[i]);
                IconService.GetIcon(BadgeIcons[i]);
            }
        }

        private static string[] BuildIds(string prefix)
        {
            string[] ids = new string[Ranks.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ids[i] = prefix + Ranks[i];
            }
            return ids;
        }
    }
}
