/*
 * Duration, health and range for two familiar kinds chosen by a raven flag, scaled through
 * UtilitySpellRules.ExtraRanks and capped. It also checks whether a familiar can make it back and
 * how urgently it needs healing.
 */
using System;
namespace PRIRONOR.Magic.Definitions
{
    public static class FamiliarRules
    {
        public const float GuideWispSeconds = 300;

        public static float Duration(bool raven, int rank)
        {
            // The raven gains 2 seconds per extra rank up to 35; the other kind always lasts
            // GuideWispSeconds.
            return raven ? Math.Min(35, 25 + 2 * UtilitySpellRules.ExtraRanks(rank, 1)) : GuideWispSeconds;
        }
        public static float Health(bool raven, int rank)
        {
            if (raven) return Math.Min(50, 25 + 5 * UtilitySpellRules.ExtraRanks(rank, 1));
            // Non-raven health counts extra ranks from 4 rather than 1, adding 10 each up to 80.
            return Math.Min(80, 60 + 10 * UtilitySpellRules.ExtraRanks(rank, 4));
        }

        public static float RavenRange(int rank) { return Math.Min(95, 70 + 5 * UtilitySpellRules.ExtraRanks(rank, 1)); }

        /// <summary>
        /// Travel time at 8 units per second plus a 2-second margin must be strictly less than the
        /// remaining time; at distance 24 that needs more than 5 seconds.
        /// </summary>
        public static bool CanReturn(float distance, float remaining) { return distance / 8f + 2 < remaining; }
        public static float HealingUrgency(float health, float maximum)
        {
            // Gives 0 at full health and 1 at zero health; a non-positive maximum gives 0.
            return maximum > 0 ? Math.Max(0, Math.Min(1, 1 - health / maximum)) : 0;
        }
    }
}
