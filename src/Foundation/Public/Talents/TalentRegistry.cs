/*
 * A registry of talent providers. TryGet finds a tree by id across all of them, searching from the
 * most recently registered provider backwards, so a later provider's tree shadows an earlier one
 * with the same id. Disposing a registration removes its provider.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Talents
{
    public static class TalentRegistry
    {
        private sealed class Registration : IDisposable
        {
            internal readonly ITalentProvider Provider;
            internal Registration(ITalentProvider provider) { Provider = provider; }
            /// <summary>
            /// Removes by reference; a second Dispose is harmless because List.Remove just returns
            /// false.
            /// </summary>
            public void Dispose() { Entries.Remove(this); }
        }
        private static readonly List<Registration> Entries = new List<Registration>();
        public static IDisposable Register(ITalentProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            var registration = new Registration(provider);
            Entries.Add(registration);
            return registration;
        }
        public static bool TryGet(string treeId, out ITalentProvider provider, out TalentTreeDefinition tree)
        {
            for (var i = Entries.Count - 1; i >= 0; i--)
            {
                var candidate = Entries[i].Provider;
                // GetTrees is called again on every lookup. Ids are compared ordinally, so case
                // must match exactly.
                var trees = candidate.GetTrees();
                for (var j = 0; j < trees.Count; j++)
                {
                    if (!string.Equals(trees[j].Id, treeId, StringComparison.Ordinal)) continue;
                    provider = candidate;
                    tree = trees[j];
                    return true;
                }
            }
            // Both outputs are null when no tree matches.
            provider = null;
            tree = null;
            return false;
        }
    }
}
