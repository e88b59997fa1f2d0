/*
 * Holds up to 32 pending expectations, each pairing a target with an attack id for two seconds,
 * and matches them against confirmations that arrive later. An epoch counter voids the combo flags
 * of entries stored before ConsumeCombo or Clear.
 */
using System;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistContactLedger<T> where T : IEquatable<T>
    {
        private readonly Pending[] _pending = new Pending[32];
        private int _cursor;
        private int _epoch;

        internal void Expect(T target, long attack, bool combo, double now)
        {
            // A live entry with the same attack and target is not stored twice. Otherwise the slot
            // at _cursor is overwritten, even if it is still pending.
            if (attack <= 0L || !Finite(now)) return;
            for (int i = 0; i < _pending.Length; i++)
                if (_pending[i].Attack == attack && _pending[i].Target.Equals(target) && _pending[i].Expires > now) return;
            _pending[_cursor] = new Pending { Target = target, Attack = attack, Expires = now + 2d, Combo = combo, Epoch = _epoch };
            _cursor = (_cursor + 1) % _pending.Length;
        }

        internal bool Confirm(T target, double now, out long attack, out bool combo)
        {
            attack = 0L; combo = false;
            if (!Finite(now)) return false;
            int index = -1; long winner = long.MaxValue;
            // Picks the live entry for this target with the lowest attack id. Empty slots hold
            // Attack 0 and are skipped.
            for (int i = 0; i < _pending.Length; i++)
                if (_pending[i].Attack > 0L && _pending[i].Target.Equals(target) && _pending[i].Expires > now && _pending[i].Attack < winner)
                { index = i; winner = _pending[i].Attack; }
            if (index < 0) return false;
            Pending match = _pending[index];
            _pending[index] = default(Pending);
            attack = match.Attack;
            // The combo flag survives only if the epoch has not advanced since Expect stored the
            // entry.
            combo = match.Combo && match.Epoch == _epoch;
            return true;
        }

        internal void ConsumeCombo() { _epoch++; }
        internal void Clear() { Array.Clear(_pending, 0, _pending.Length); _epoch++; }

        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        private struct Pending { internal T Target; internal long Attack; internal double Expires; internal bool Combo; internal int Epoch; }
    }
}
