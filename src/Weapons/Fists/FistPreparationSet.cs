/*
 * Tracks attack charges for every fist power, one entry per FistRules.All in that order; a power
 * counts as prepared while its entry has charges left.
 */
using System;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistPreparationSet
    {
        internal sealed class Entry
        {
            internal readonly FistDefinition Definition;
            internal readonly FistAttackCharges Charges = new FistAttackCharges();
            internal Entry(FistDefinition definition) { Definition = definition; }
            internal bool Active => Charges.Left > 0;
        }

        internal readonly Entry[] Entries;

        internal FistPreparationSet()
        {
            Entries = new Entry[FistRules.All.Length];
            for (int i = 0; i < Entries.Length; i++) Entries[i] = new Entry(FistRules.All[i]);
        }

        internal Entry Find(string id)
        {
            for (int i = 0; i < Entries.Length; i++)
                if (string.Equals(id, Entries[i].Definition.Id, StringComparison.Ordinal)) return Entries[i];
            return null;
        }

        internal bool Active(string id) { return Find(id)?.Active ?? false; }
        internal string First
        {
            get
            {
                // Returns the earliest prepared power in table order, or null if none is prepared.
                for (int i = 0; i < Entries.Length; i++) if (Entries[i].Active) return Entries[i].Definition.Id;
                return null;
            }
        }
    }
}
