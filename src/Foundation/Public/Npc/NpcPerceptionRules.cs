using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>
    /// Settled, orderable perception for Valheim monster brains. A mod can say that an ally is not
    /// a believable target, that a hostility pair should be overturned, or that a sensed host does
    /// not actually have line of sight. Numerically later rules run later. Formation and command
    /// bonds still precede these rules because accepted relationships should not be revoked by a
    /// convenience overlay.
    /// </summary>
    // 公開契約として安定するから、消費者は Valheim と Foundation の実装型を知らずに近辺警戒規則を並べられる。
    public static class NpcPerceptionRules
    {
        /// <summary>
        /// Each rule kind keeps its own registry, so order values compete only within that kind.
        /// </summary>
        private static readonly Registry<INpcTargetRule> Targets = new Registry<INpcTargetRule>();
        private static readonly Registry<INpcHostilityRule> Hostility = new Registry<INpcHostilityRule>();
        private static readonly Registry<INpcSightRule> Sight = new Registry<INpcSightRule>();

        /// <summary>
        /// Adds a target rule. This is used internally by the built-in NPC relationship rule and can
        /// also be used by a compatible relationship or morale mod. A consumer without a public rule
        /// seam does not yet have a supported route into the target loop.
        /// </summary>
        public static IDisposable Register(INpcTargetRule rule, int order)
            => Targets.Add(rule, order);

        /// <summary>
        /// Adds a hostility-pair rule. It neither invents aggression nor awards a player bounty.
        /// </summary>
        public static IDisposable Register(INpcHostilityRule rule, int order)
            => Hostility.Add(rule, order);

        /// <summary>
        /// Adds a sight filter. Hearing, smell and threat alarms deliberately remain outside this.
        /// </summary>
        public static IDisposable Register(INpcSightRule rule, int order)
            => Sight.Add(rule, order);

        internal static void FilterTarget(BaseAI ai, ref Character candidate)
        {
            // Rules runs from lowest order upward, and each rule sees the candidate as earlier
            // rules left it. A rule may set it to null.
            foreach (INpcTargetRule rule in Targets.Rules)
                rule.Filter(ai, ref candidate);
        }

        internal static void AdjustHostility(Character a, Character b, ref bool enemy)
        {
            // Every rule runs; a later rule can overturn the verdict an earlier one wrote.
            foreach (INpcHostilityRule rule in Hostility.Rules)
                rule.Adjust(a, b, ref enemy);
        }

        internal static bool SightBlocked(BaseAI ai, Character target)
        {
            // The first rule that blocks ends the loop, so later rules are not asked.
            foreach (INpcSightRule rule in Sight.Rules)
            {
                if (rule.Blocks(ai, target)) return true;
            }

            return false;
        }

        /// <summary>
        /// These let callers skip the loops entirely when nothing has registered.
        /// </summary>
        internal static bool HasTargetRules => Targets.Rules.Length > 0;
        internal static bool HasHostilityRules => Hostility.Rules.Length > 0;
        internal static bool HasSightRules => Sight.Rules.Length > 0;

        private sealed class Registry<T> where T : class
        {
            private readonly List<Entry> _entries = new List<Entry>(8);
            /// <summary>
            /// Sequence breaks ties between equal orders, so rules of one order run in registration
            /// order.
            /// </summary>
            private long _sequence;
            /// <summary>
            /// Rules is replaced by a new array, never changed in place, so a loop already
            /// iterating keeps a consistent snapshot even if a rule registers or disposes mid-loop.
            /// </summary>
            internal T[] Rules = new T[0];

            internal IDisposable Add(T rule, int order)
            {
                // A null rule would fail later inside the loops rather than here.
                if (rule == null) throw new ArgumentNullException(nameof(rule));
                var entry = new Entry(this, rule, order, _sequence++);
                _entries.Add(entry);
                Rebuild();
                return entry;
            }

            private void Remove(Entry entry)
            {
                if (_entries.Remove(entry)) Rebuild();
            }

            private void Rebuild()
            {
                // Sorting by order and then sequence gives a stable result. For example, two rules
                // at order 5 registered third and first run first-then-third.
                _entries.Sort((x, y) => x.Order != y.Order
                    ? x.Order.CompareTo(y.Order)
                    : x.Sequence.CompareTo(y.Sequence));
                var rules = new T[_entries.Count];
                for (int index = 0; index < rules.Length; index++) rules[index] = _entries[index].Rule;
                Rules = rules;
            }

            private sealed class Entry : IDisposable
            {
                private Registry<T> _owner;
                internal readonly T Rule;
                internal readonly int Order;
                internal readonly long Sequence;

                internal Entry(Registry<T> owner, T rule, int order, long sequence)
                {
                    _owner = owner;
                    Rule = rule;
                    Order = order;
                    Sequence = sequence;
                }

                /// <summary>
                /// Disposal clears the owner first, so a second Dispose finds nothing to remove and
                /// does nothing.
                /// </summary>
                public void Dispose()
                {
                    Registry<T> owner = _owner;
                    _owner = null;
                    owner?.Remove(this);
                }
            }
        }
    }
}
