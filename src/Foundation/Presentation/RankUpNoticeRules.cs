/*
 * Queues rank-up notices and shows one card at a time, without touching the game. Enqueue admits a
 * notice unless its rank name is empty, it matches the current or a queued notice, or eight are
 * already waiting. The caller advances time through Advance, which starts the next notice once the
 * current one has run its full Duration. The caller then reads Current and Alpha to draw the card.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Presentation
{
    /// <summary>
    /// Native-free admission, one-at-a-time sequencing, and alpha timing for
    /// the top RANK UP card. Queue policy is intentionally unit-testable.
    /// </summary>
    internal sealed class RankUpNoticeRules
    {
        internal struct Entry
        {
            internal string IconId;
            internal string RankName;
            internal string Subject;
        }

        internal const float FadeIn = 0.35f;
        internal const float Hold = 2.8f;
        internal const float FadeOut = 0.6f;
        /// <summary>
        /// Total card lifetime: 0.35 + 2.8 + 0.6 = 3.75 seconds.
        /// </summary>
        internal const float Duration = FadeIn + Hold + FadeOut;
        internal const int MaximumQueued = 8;

        private readonly Queue<Entry> _queue = new Queue<Entry>(MaximumQueued);
        private bool _active;
        private Entry _current;
        private float _elapsed;

        internal bool HasCurrent { get { return _active; } }
        internal Entry Current { get { return _current; } }

        internal bool Enqueue(string iconId, string rankName, string subject)
        {
            if (string.IsNullOrEmpty(rankName)) return false;
            // A null icon or subject becomes empty, so null and empty values count as the same
            // notice.
            var entry = new Entry
            {
                IconId = iconId ?? string.Empty,
                RankName = rankName,
                Subject = subject ?? string.Empty
            };
            if (_active && Same(_current, entry)) return false;
            foreach (var queued in _queue)
                if (Same(queued, entry)) return false;
            if (_queue.Count >= MaximumQueued) return false;
            _queue.Enqueue(entry);
            return true;
        }

        internal bool Advance(float deltaTime)
        {
            // Negative, NaN or infinite steps count as zero, so a bad frame time cannot corrupt
            // the elapsed time.
            if (deltaTime < 0f || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime))
                deltaTime = 0f;
            if (_active)
            {
                _elapsed += deltaTime;
                if (_elapsed < Duration) return false;
                _active = false;
            }
            if (_queue.Count == 0) return false;
            // Returns true only on the call that makes a new notice current; time left over from
            // the previous notice is dropped because _elapsed restarts at 0.
            _current = _queue.Dequeue();
            _elapsed = 0f;
            _active = true;
            return true;
        }

        internal float Alpha()
        {
            if (!_active) return 0f;
            // Alpha ramps from 0 to 1 over FadeIn, holds, then ramps down. At 0.175 s alpha is
            // 0.5, and at 3.45 s it is 1 - (3.45 - 3.15) / 0.6 = 0.5.
            if (_elapsed < FadeIn) return _elapsed / FadeIn;
            if (_elapsed < FadeIn + Hold) return 1f;
            var into = (_elapsed - FadeIn - Hold) / FadeOut;
            return into >= 1f ? 0f : 1f - into;
        }

        /// <summary>
        /// Current keeps its last value, but HasCurrent reports false and Alpha returns 0.
        /// </summary>
        internal void Clear()
        {
            _queue.Clear();
            _active = false;
            _elapsed = 0f;
        }

        private static bool Same(Entry a, Entry b)
        {
            return a.RankName == b.RankName && a.Subject == b.Subject &&
                   a.IconId == b.IconId;
        }
    }
}
