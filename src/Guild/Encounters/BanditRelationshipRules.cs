/*
 * Clamped formulas for bandit surrender and loyalty that read no game state.
 */
using System;

namespace PRIRONOR.Guild.Encounters {
    // Pure relationship formulas.
    public static class BanditRelationshipRules {
        public const int StartingLoyalty = 60, CareCooldown = 120, LeaveGrace = 120;
        public static int Bound(int value) { return Math.Max(0, Math.Min(100, value)); }
        /// <summary>
        /// The base of 0.5 moves by 0.006 per pride point away from 50, plus 0.1 if the leader
        /// died, clamped to 0.2–0.8; for example, pride 0 with a dead leader gives 0.9, which is
        /// held at 0.8.
        /// </summary>
        public static double SurrenderChance(int pride, bool leaderDead) { return Math.Max(.2, Math.Min(.8, .5 + (50 - Bound(pride)) * .006 + (leaderDead ? .1 : 0))); }
        public static bool AcceptsSurrender(int pride, bool leaderDead, double roll) { return roll >= 0 && roll < SurrenderChance(pride, leaderDead); }
        /// <summary>
        /// Adds in long so that very large point values cannot overflow before the result is
        /// clamped to 0–100.
        /// </summary>
        public static int Change(int loyalty, int points) { return (int)Math.Max(0, Math.Min(100, (long)Bound(loyalty) + points)); }
        public static bool EarnsHealingCare(float restored, float maximum, bool fromLeader, bool selfHealing) { return fromLeader && !selfHealing && !float.IsNaN(restored) && !float.IsInfinity(restored) && maximum > 0 && restored >= 1; }
        public static bool CareWindowContinues(double gapSeconds) { return gapSeconds >= 0 && gapSeconds <= 5; }
        /// <summary>
        /// With pride 50, a bandit wants to leave at loyalty 15 or below.
        /// </summary>
        public static bool WantsToLeave(int loyalty, int pride) { return Bound(loyalty) <= 10 + Bound(pride) / 10; }
    }
}
