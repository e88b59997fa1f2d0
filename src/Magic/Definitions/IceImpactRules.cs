/*
 * Freeze, chill and damage numbers for ice impacts. Each duration is chosen by the boss, player
 * and resistant flags, with resistance halving it.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    internal static class IceImpactRules
    {
        internal const float ChillSeconds = 4;
        internal const float ChillFraction = .4f;
        internal const float FreezeSeconds = 3;
        internal const float PlayerFreezeSeconds = 1.25f;
        internal const float BossFreezeSeconds = .75f;
        internal const float RecoverySeconds = 8;
        internal const float PrisonRadius = 5;
        internal const float PrisonRange = 30;
        internal const float PrisonReach = 40;
        internal const float PrisonSpeed = 28;
        internal const float AbsoluteZeroFreezeSeconds = 30;
        internal const float AbsoluteZeroBossFreezeSeconds = 15;

        internal static float PrisonDuration(bool boss, bool player, bool resistant)
        {
            // Boss 2, player 1.25, any other target 8; each is halved if resistant.
            return (boss ? 2f : player ? PlayerFreezeSeconds : 8f) * (resistant ? .5f : 1);
        }
        internal static float AbsoluteZeroDuration(bool boss, bool player, bool resistant)
        {
            // Players fall back to the ordinary freeze of 1.25, or 0.625 if resistant. Bosses get
            // 15 and other targets 30, each halved if resistant.
            return player ? Duration(false, true, resistant)
                : (boss ? AbsoluteZeroBossFreezeSeconds : AbsoluteZeroFreezeSeconds) * (resistant ? .5f : 1);
        }
        internal static float Duration(bool boss, bool player, bool resistant)
        {
            // The boss flag wins over the player flag.
            return (boss ? BossFreezeSeconds : player ? PlayerFreezeSeconds : FreezeSeconds) * (resistant ? .5f : 1);
        }
        internal static float Slow(bool boss, bool resistant)
        { return ChillFraction * ((boss || resistant) ? .5f : 1); }
        internal static float Damage(float power)
        {
            // 8 per unit of power, capped at PrisonReach's value of 40; power 3 gives 24.
            // Non-finite or non-positive power gives 0.
            return float.IsNaN(power) || float.IsInfinity(power) || power <= 0
                ? 0 : Math.Min(PrisonReach, 8 * power);
        }
        internal static bool Ready(double now, double next)
        { return !double.IsNaN(now) && !double.IsInfinity(now) && now >= next; }
    }
}
