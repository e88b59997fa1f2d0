/*
 * Forwards companion-party queries and commands to a single registered provider, and returns
 * neutral results (zero, false, a null message) whenever no provider is registered or an argument
 * is null. Register replaces any earlier provider and returns a lease stamped with a new
 * generation number. Disposing a lease clears the provider only if no later Register has happened,
 * so an older lease cannot unregister a newer provider.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Npc
{
    internal sealed class CompanionPartyService : ICompanionPartyService
    {
        ICompanionPartyProvider _provider;
        /// <summary>
        /// Counts up on each Register, so every lease carries a distinct stamp that identifies the
        /// latest registration.
        /// </summary>
        int _generation;

        public IDisposable Register(ICompanionPartyProvider provider)
        {
            if (provider == null) { throw new ArgumentNullException("provider"); }
            _provider = provider;
            return new Lease(this, ++_generation);
        }
        /// <summary>
        /// A negative count from the provider is clamped to zero, and a radius of zero or less
        /// returns zero without calling the provider.
        /// </summary>
        public int CountNear(Vector3 point, float radius) { return _provider != null && !(radius <= 0f) ? Math.Max(0, _provider.CountNear(point, radius)) : 0; }
        public bool TryGetLeaderId(Character character, out long playerId)
        {
            playerId = 0L;
            // A provider that reports success but yields player id 0 is treated as failure, so a
            // true result always comes with a nonzero id.
            return _provider != null && character != null && _provider.TryGetLeaderId(character, out playerId) && playerId != 0L;
        }
        public bool IsFollowing(Character character) { return _provider != null && character != null && _provider.IsFollowing(character); }
        public void ReportMissionCompleted(Player leader, Vector3 point, int missionRank, int rankPoints, bool highRiskMerit)
        {
            if (_provider != null && leader != null) { _provider.ReportMissionCompleted(leader, point, missionRank, rankPoints, highRiskMerit); }
        }
        public bool CanHire(Character character) { return _provider != null && character != null && _provider.CanHire(character); }
        public int GetHirePrice(Character character) { return _provider != null && character != null ? _provider.GetHirePrice(character) : 0; }
        public bool TryHire(Player player, Character character, out string message)
        {
            message = null;
            return _provider != null && player != null && character != null && _provider.TryHire(player, character, out message);
        }
        sealed class Lease : IDisposable
        {
            CompanionPartyService _owner;
            readonly int _generation;
            internal Lease(CompanionPartyService owner, int generation) { _owner = owner; _generation = generation; }
            public void Dispose()
            {
                // If a newer Register has bumped the owner's generation, this lease no longer
                // matches and leaves the current provider in place. Clearing _owner makes a second
                // Dispose do nothing.
                if (_owner != null && _owner._generation == _generation) { _owner._provider = null; }
                _owner = null;
            }
        }
    }
}
