/*
 * Thresholds and costs for foresight: when a creature counts as a threat, the eitr price of a
 * silhouette and of the extra slowdown, and the animator speed factor for each kind of creature.
 */
namespace PRIRONOR.Eyes.Foresight
{
    public static class ForesightRules
    {
        public const float TargetMaxDistance = 20f;
        public const float NearMaxDistance = 8f;
        public const float NearFacingAngleLimit = 60f;

        public const int MaxConcurrentSilhouettes = 3;
        public const float BaseManaCost = 1f;
        public const float SlowdownManaCost = 3f;

        /// <summary>
        /// These are animator speeds, so lower means slower: normal creatures drop to 0.65, bosses
        /// only to 0.85.
        /// </summary>
        public const float NormalSlowFactor = 0.65f;
        public const float EliteSlowFactor = 0.80f;
        public const float BossSlowFactor = 0.85f;

        public const float GhostLeadSeconds = 0.3f;
        public const float GhostSpeedMultiplier = 1.6f;

        /// <summary>
        /// Boss is checked before elite, so a creature flagged as both gets the boss factor.
        /// </summary>
        public static float CalculateSlowFactor(bool isBoss, bool isElite)
        {
            if (isBoss)
            {
                return BossSlowFactor;
            }

            if (isElite)
            {
                return EliteSlowFactor;
            }

            return NormalSlowFactor;
        }

        /// <summary>
        /// Either it targets the player within 20 m, or it is within 8 m and faces the player
        /// within 60°: targeting at 15 m is a threat, while an idle creature at 10 m never is.
        /// </summary>
        public static bool IsValidThreat(float distance, bool isTargetingPlayer, float facingAngle)
        {
            if (isTargetingPlayer && distance <= TargetMaxDistance)
            {
                return true;
            }

            if (distance <= NearMaxDistance && facingAngle <= NearFacingAngleLimit)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// With the slowdown 4 is needed, so 3 eitr fails; without it, 1 is enough.
        /// </summary>
        public static bool HasSufficientMana(float currentMana, bool willSlow)
        {
            var required = BaseManaCost + (willSlow ? SlowdownManaCost : 0f);

            return currentMana >= required;
        }
    }
}
