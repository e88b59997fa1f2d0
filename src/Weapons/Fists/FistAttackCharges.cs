/*
 * Tracks a small pool of charges for one action, with a time window that opens on the first
 * successful spend and lasts Duration seconds. Load sets the count, never below one, and the
 * window length. Spend takes a charge, or in timed mode only opens the window. Expired and
 * Remaining read the window, and Clear zeroes everything so Exhausted reads false again.
 */
using System;

namespace PRIRONOR.Weapons.Fists
{
    // One action's private carry, read through Left/Maximum/Duration.
    internal sealed class FistAttackCharges
    {
        /// <summary>
        /// Zero until the first successful Spend, then the absolute time at which the window
        /// closes.
        /// </summary>
        private double _until;
        private bool _timed;

        internal int Left { get; private set; }
        internal int Maximum { get; private set; }
        internal float Duration { get; private set; }
        internal bool Used => _until > 0.0;
        internal bool Exhausted => Maximum > 0 && Left == 0;

        // A charge still in hand, or the attack that just spent the last one.
        internal bool AppliesTo(long spentAttack, long attack)
        {
            // Example: if attack 5 spent the last charge, AppliesTo(5, 5) is true, while attack id
            // 0 never matches.
            return Left > 0 || (Exhausted && attack != 0 && spentAttack == attack);
        }

        internal void Load(int attacks, float duration, bool timed = false)
        {
            Maximum = Left = Math.Max(1, attacks);
            Duration = duration;
            _until = 0.0;
            _timed = timed;
        }

        internal bool Spend(double now)
        {
            if (Left <= 0 || Expired(now) || double.IsNaN(now) || double.IsInfinity(now))
            {
                return false;
            }
            // Only the first spend opens the window; later spends never extend it.
            if (_until == 0.0)
            {
                _until = now + Duration;
            }
            // In timed mode Left stays at Maximum, so only expiry ends use.
            if (!_timed)
            {
                Left--;
            }
            return true;
        }

        internal bool Expired(double now)
        {
            return _until > 0.0 && now >= _until;
        }

        internal double Remaining(double now)
        {
            // Before the first spend this reports the full Duration.
            return Left <= 0 ? 0.0 : _until == 0.0 ? Duration : Math.Max(0.0, _until - now);
        }

        internal void Clear()
        {
            Left = Maximum = 0;
            Duration = 0f;
            _until = 0.0;
        }
    }
}
