/*
 * Adventurer rank lookups: providers register with the standing service, which exposes the same
 * try lookup for a player.
 */
using System;

namespace PRIRONOR.Foundation.Public.World
{
    public static class AdventurerStanding
    {
        /// <summary>
        /// Highest adventurer rank, 6.
        /// </summary>
        public const int MaxRank = 6;
    }

    public interface IAdventurerStandingProvider
    {
        bool TryGetRank(Player player, out int rank);
    }

    public interface IAdventurerStandingService
    {
        IDisposable Register(IAdventurerStandingProvider provider);
        bool TryGetRank(Player player, out int rank);
    }
}
