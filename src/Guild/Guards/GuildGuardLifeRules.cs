/*
 * Holds the pure decisions behind a guard's idle life and a lease book for shared props. The rules
 * decide when a new goal may replace the running one and which guard sleeps in a given shift. They
 * pick a leisure activity from a fixed rotation limited to activities with a target, and map
 * between guard goals and shared leisure activities. They also judge whether a walk is still
 * making progress and whether a patrolling guard may accept chat. The reservation book hands out
 * one lease per prop key, stamped with a rising generation, so that disposing an old lease cannot
 * free a key someone else reserved later.
 */
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Guild.Guards {
    /// <summary>
    /// Pure Guild-only guard-life decisions.
    /// </summary>
    internal static class GuildGuardLifeRules {
        /// <summary>
        /// The number of seconds a patrolling guard must have been arrived before CanAcceptChat
        /// allows casual chat.
        /// </summary>
        internal const double CalmSeconds = 12.0;
        internal const double ActivitySeconds = 30.0;
        internal const double BlockedCooldown = 20.0;
        internal const double ShiftSeconds = 60.0;
        internal const double StuckSeconds = 6.0;
        internal const float SearchRadius = 18f;
        /// <summary>
        /// The minimum distance, in the same units HasProgress receives, by which a goal must get
        /// closer to count as progress.
        /// </summary>
        internal const float ProgressStep = 0.5f;

        /// <summary>
        /// Five entries of equal weight, with Patrol listed at both the first and last slot.
        /// </summary>
        private static readonly NpcLeisureOption[] Rotation = {
            new NpcLeisureOption(NpcLeisureActivity.Patrol, .2f),
            new NpcLeisureOption(NpcLeisureActivity.Fire, .2f),
            new NpcLeisureOption(NpcLeisureActivity.Chat, .2f),
            new NpcLeisureOption(NpcLeisureActivity.Seat, .2f),
            new NpcLeisureOption(NpcLeisureActivity.Patrol, .2f)
        };

        /// <summary>Only sleep preempts a running goal; an equal goal does not reset a route.</summary>
        internal static bool ShouldReplace(GuildGuardLifeGoal current, GuildGuardLifeGoal candidate) {
            // A None candidate never replaces, and any real candidate replaces None. Otherwise
            // only Sleep wins, and only over a non-Sleep goal, so Fire does not replace Patrol.
            if (candidate == GuildGuardLifeGoal.None) return false;
            if (current == GuildGuardLifeGoal.None) return true;
            return candidate == GuildGuardLifeGoal.Sleep && current != GuildGuardLifeGoal.Sleep;
        }

        internal static bool IsSleepTurn(bool night, int rank, int guards, long shift) {
            // Sleep rotates round-robin by shift. With 3 guards in shift 7, only rank 1 sleeps. A
            // lone guard never sleeps, and ranks outside 0 to guards-1 or a negative shift never
            // match.
            return night && guards > 1 && rank >= 0 && rank < guards && shift >= 0
                && rank == shift % guards;
        }

        /// <summary>Chooses only among activities that have a plausible interaction target.</summary>
        internal static GuildGuardLifeGoal Choose(int sequence, bool fire, bool partner, bool seat) {
            // Patrol is always in the mask, so at least one activity is available. Fire, Chat and
            // Seat are added only when their target exists.
            int available = NpcLeisureRules.Bit(NpcLeisureActivity.Patrol)
                | (fire ? NpcLeisureRules.Bit(NpcLeisureActivity.Fire) : 0)
                | (partner ? NpcLeisureRules.Bit(NpcLeisureActivity.Chat) : 0)
                | (seat ? NpcLeisureRules.Bit(NpcLeisureActivity.Seat) : 0);
            // The sequence is reduced modulo 5 as an unsigned value, so negatives wrap. Adding .5
            // and dividing by 5 gives the centre of one of five slots. For example, 7 gives 2 and
            // then 0.5, while -1 wraps to 0 and gives 0.1.
            float position = (unchecked((int)((uint)sequence % 5)) + .5f) / 5f;
            // Patrol is passed to Pick as the fallback activity, and the result is mapped back to
            // a guard goal.
            return Goal(NpcLeisureRules.Pick(position, Rotation, available,
                NpcLeisureActivity.Patrol));
        }

        /// <summary>
        /// Any activity without a matching case, including None, maps to GuildGuardLifeGoal.None.
        /// </summary>
        internal static GuildGuardLifeGoal Goal(NpcLeisureActivity activity) {
            switch (activity) {
                case NpcLeisureActivity.Sleep: return GuildGuardLifeGoal.Sleep;
                case NpcLeisureActivity.Seat: return GuildGuardLifeGoal.Seat;
                case NpcLeisureActivity.Chat: return GuildGuardLifeGoal.Chat;
                case NpcLeisureActivity.Fire: return GuildGuardLifeGoal.Fire;
                case NpcLeisureActivity.Patrol: return GuildGuardLifeGoal.Patrol;
                default: return GuildGuardLifeGoal.None;
            }
        }

        /// <summary>
        /// This is the inverse of Goal for the five shared cases; anything else becomes
        /// NpcLeisureActivity.None.
        /// </summary>
        internal static NpcLeisureActivity Activity(GuildGuardLifeGoal goal) {
            switch (goal) {
                case GuildGuardLifeGoal.Sleep: return NpcLeisureActivity.Sleep;
                case GuildGuardLifeGoal.Seat: return NpcLeisureActivity.Seat;
                case GuildGuardLifeGoal.Chat: return NpcLeisureActivity.Chat;
                case GuildGuardLifeGoal.Fire: return NpcLeisureActivity.Fire;
                case GuildGuardLifeGoal.Patrol: return NpcLeisureActivity.Patrol;
                default: return NpcLeisureActivity.None;
            }
        }

        /// <summary>A goal is alive only while reaching becomes measurably closer.</summary>
        internal static bool HasProgress(float best, float distance) {
            // A negative best means nothing is recorded yet, so any finite, non-negative distance
            // counts. Otherwise the distance must drop by at least ProgressStep: with best 10, a
            // distance of 9.6 fails and 9.5 passes.
            return !float.IsNaN(distance) && !float.IsInfinity(distance) && distance >= 0
                && (best < 0f || distance <= best - ProgressStep);
        }

        /// <summary>Casual chat is an arrived calm-patrol interaction, not an invitation command.</summary>
        internal static bool CanAcceptChat(GuildGuardLifeGoal current, bool arrived, double elapsed) {
            // The guard must be patrolling, have arrived, and have spent at least CalmSeconds; an
            // infinite elapsed time is refused.
            return current == GuildGuardLifeGoal.Patrol && arrived && elapsed >= CalmSeconds
                && !double.IsInfinity(elapsed);
        }
    }

    /// <summary>
    /// An exclusive session lease for a social prop. Disposal is idempotent.
    /// </summary>
    internal sealed class GuildGuardReservationBook {
        /// <summary>
        /// Caps how many props can be held at once, and also sets the dictionary's starting size.
        /// </summary>
        private const int Capacity = 128;
        /// <summary>
        /// Maps each held prop key to the generation of the lease that currently owns it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, long> _held
            = new System.Collections.Generic.Dictionary<object, long>(Capacity);
        /// <summary>
        /// Only ever goes up; once it reaches long.MaxValue, TryReserve refuses every request.
        /// </summary>
        private long _generation;

        /// <summary>
        /// A null key is never free, so it can never be reserved.
        /// </summary>
        internal bool IsFree(object key) { return key != null && !_held.ContainsKey(key); }

        internal Lease? TryReserve(object key) {
            // Returns null if the key is null or already held, if 128 keys are held, or if
            // generations are used up; otherwise it records a fresh generation.
            if (!IsFree(key) || _held.Count >= Capacity || _generation == long.MaxValue) return null;
            long generation = ++_generation;
            _held.Add(key, generation);
            return new Lease(this, key, generation);
        }

        /// <summary>Stale leases cannot remove a later owner.</summary>
        internal void Clear() { _held.Clear(); }

        /// <summary>
        /// The lease is a struct, so copies are separate values. Disposing one copy clears only its
        /// own key, and a later Dispose on another copy finds the entry gone or carrying a newer
        /// generation, so it removes nothing. A default lease has a null key and its Dispose does
        /// nothing.
        /// </summary>
        internal struct Lease : System.IDisposable {
            private readonly GuildGuardReservationBook _book;
            private object _key;
            private readonly long _generation;
            internal Lease(GuildGuardReservationBook book, object key, long generation) {
                _book = book; _key = key; _generation = generation;
            }
            public void Dispose() {
                if (_key == null) return;
                long current;
                // The key is removed only if it still carries this lease's generation. A
                // generation-3 lease disposed after the key was reserved again as generation 5
                // leaves generation 5 in place.
                if (_book._held.TryGetValue(_key, out current) && current == _generation) _book._held.Remove(_key);
                // Clearing the key makes a repeated Dispose on this same copy return immediately.
                _key = null;
            }
        }
    }
}
