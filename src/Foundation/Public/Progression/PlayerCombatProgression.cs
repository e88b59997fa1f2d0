/*
 * Returns the highest progress percentage that the registered readers report for a player. A
 * re-entrancy flag makes registration throw and a nested Evaluate return 0 while an evaluation
 * runs. Readers disposed during an evaluation are only nulled, and they are removed once it ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Progression
{
    public static class PlayerCombatProgression
    {
        private sealed class Registration : IDisposable
        {
            internal Func<Player, float> Reader;
            internal bool Reported;
            internal Registration(Func<Player, float> reader) { Reader = reader; }
            public void Dispose()
            {
                // The reader is nulled at once, and list removal is deferred while an evaluation
                // is looping.
                Reader = null;
                if (!_reading) Readers.Remove(this);
            }
        }
        private static readonly List<Registration> Readers = new List<Registration>();
        private static bool _reading;

        public static IDisposable Register(Func<Player, float> reader)
        {
            if (reader == null) throw new ArgumentNullException("reader");
            if (_reading) throw new InvalidOperationException("Cannot register a progression reader during evaluation.");
            var registration = new Registration(reader);
            Readers.Add(registration);
            return registration;
        }

        public static float Evaluate(Player player)
        {
            // A null player, a nested call or the lack of any usable reader all give 0.
            if (player == null || _reading) return 0f;
            _reading = true;
            var percent = 0f;
            try
            {
                for (var i = 0; i < Readers.Count; i++)
                {
                    var registration = Readers[i];
                    if (registration.Reader == null) continue;
                    try
                    {
                        var value = registration.Reader(player);
                        // NaN and infinite values are ignored. Other values are capped at 100 but
                        // not floored, and since the result starts at 0, a negative value never
                        // wins. For example, readers giving 40, 130 and NaN yield 100.
                        if (!float.IsNaN(value) && !float.IsInfinity(value))
                            percent = Math.Max(percent, Math.Min(100f, value));
                    }
                    catch (Exception exception)
                    {
                        // Only the first exception from each registration is logged.
                        if (registration.Reported) continue;
                        registration.Reported = true;
                        Debug.LogException(exception);
                    }
                }
            }
            finally
            {
                _reading = false;
                // Walks backwards so that removing disposed readers does not skip entries.
                for (var i = Readers.Count - 1; i >= 0; i--)
                    if (Readers[i].Reader == null) Readers.RemoveAt(i);
            }
            return percent;
        }
    }
}
