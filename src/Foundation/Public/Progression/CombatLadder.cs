/*
 * Combines registered readers into a player's best combat rank. Each reader maps a player to a
 * rank, which is clamped to 0..6, and TryGetBest keeps the highest. A re-entrancy flag guards
 * evaluation: registering during it throws, a nested TryGetBest returns false, and a disposal
 * during it only nulls the reader, so the list is compacted afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Progression
{
    public static class CombatLadder
    {
        public const int MaximumRank = 6;
        /// <summary>
        /// Disposal nulls the reader at once. Removal from the list waits while evaluation is
        /// running, so the loop's indexes stay valid.
        /// </summary>
        private sealed class Registration : IDisposable
        {
            internal Func<Player, int> Reader;
            internal bool Reported;
            internal Registration(Func<Player, int> reader) { Reader = reader; }
            public void Dispose()
            {
                Reader = null;
                if (!_reading) Readers.Remove(this);
            }
        }
        private static readonly List<Registration> Readers = new List<Registration>();
        private static bool _reading;

        /// <summary>
        /// For example, -2 gives 0 and 9 gives 6.
        /// </summary>
        public static int Clamp(int rank) { return Math.Max(0, Math.Min(MaximumRank, rank)); }

        public static IDisposable Register(Func<Player, int> reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            if (_reading) throw new InvalidOperationException("Cannot register a ladder reader during evaluation.");
            var registration = new Registration(reader);
            Readers.Add(registration);
            return registration;
        }

        public static bool TryGetBest(Player player, out int rank)
        {
            rank = 0;
            // A false result means no reader was evaluated, and rank stays 0.
            if (player == null || _reading) return false;
            var evaluated = false;
            _reading = true;
            try
            {
                for (var i = 0; i < Readers.Count; i++)
                {
                    var registration = Readers[i];
                    if (registration.Reader == null) continue;
                    // This is set before the call, so a reader that is present but throws still
                    // counts as evaluated.
                    evaluated = true;
                    try { rank = Math.Max(rank, Clamp(registration.Reader(player))); }
                    catch (Exception exception)
                    {
                        // Each registration logs only its first exception; later failures are
                        // skipped without logging.
                        if (registration.Reported) continue;
                        registration.Reported = true;
                        Debug.LogException(exception);
                    }
                }
            }
            finally
            {
                _reading = false;
                // Removes readers disposed during the loop, walking backwards so that a removal
                // does not shift entries still to be checked.
                for (var i = Readers.Count - 1; i >= 0; i--) if (Readers[i].Reader == null) Readers.RemoveAt(i);
            }
            return evaluated;
        }
    }
}
