/*
 * Turns confirmed fist hits into up to three combo charges, which lapse three seconds after the
 * latest hit, and ignores attack ids it has already counted.
 */
using System;

namespace PRIRONOR.Weapons.Fists
{
    internal sealed class FistCombo
    {
        private readonly long[] _recent = new long[32];
        private int _cursor;
        private int _charges;
        private double _expires;

        internal int Charges(double now)
        {
            return !double.IsNaN(now) && !double.IsInfinity(now) && now < _expires ? _charges : 0;
        }

        internal bool Confirm(long attack, double now)
        {
            if (attack <= 0L || double.IsNaN(now) || double.IsInfinity(now)) return false;
            // Checks the last 32 attack ids so each attack counts once. Ids of zero or below were
            // rejected above, so cleared zero slots never match.
            for (int i = 0; i < _recent.Length; i++) if (_recent[i] == attack) return false;
            _recent[_cursor] = attack;
            _cursor = (_cursor + 1) % _recent.Length;
            // Lapsed charges restart from 1. Hits at 0, 1 and 2 s give 3 charges, and a further
            // hit at 10 s gives 1.
            _charges = Math.Min(3, Charges(now) + 1);
            _expires = now + 3d;
            return true;
        }

        internal int Consume(double now)
        {
            int charges = Charges(now);
            _charges = 0;
            _expires = 0d;
            return charges;
        }

        internal void Clear()
        {
            _charges = 0;
            _expires = 0d;
            Array.Clear(_recent, 0, _recent.Length);
        }
    }
}
