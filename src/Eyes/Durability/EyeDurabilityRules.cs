/*
 * Constants and arithmetic for eye-item wear: maximum durability grows linearly with item quality,
 * the wear rates are fixed per second or per hit, and foresight hit wear is scaled by a creature
 * threat multiplier.
 */
using System;

namespace PRIRONOR.Eyes.Durability
{
    public static class EyeDurabilityRules
    {
        public const float BaseMaxDurability = 100f;
        public const float DurabilityPerLevel = 50f;

        public const float PassiveWearPerSecond = 0.004f;
        public const float IdentificationWearPerSecond = 0.2f;
        public const float FarSightWearPerSecond = 0.6f;
        public const float ForesightWearPerHit = 1f;
        public const float ForeheadWearPerSecond = 0.015f;
        public const float ForeheadWearPerMarkedEnemy = 0.005f;

        /// <summary>
        /// Quality below 1 is treated as 1, so quality 0 or 1 gives 100; quality 3 gives 100 + 2 *
        /// 50 = 200.
        /// </summary>
        public static float CalculateMaxDurability(int quality)
        {
            var sanitizedQuality = Math.Max(1, quality);
            return BaseMaxDurability + ((sanitizedQuality - 1) * DurabilityPerLevel);
        }

        /// <summary>
        /// Each level above 1 adds half of the base, and the category multiplies the result: a
        /// level 1 normal creature gives 1, and a level 3 boss gives (1 + 0.5 * 2) * 3 = 6.
        /// </summary>
        public static float CreatureThreatMultiplier(int level, bool isBoss, bool isMiniBoss)
        {
            // the baseline neutralizes routine encounters and raises wear only for dangerous hits.
            var levelMultiplier = 1f + (0.5f * Math.Max(0, level - 1));
            var categoryMultiplier = isBoss ? 3.0f : (isMiniBoss ? 2.0f : 1f);
            return levelMultiplier * categoryMultiplier;
        }

        public static float CalculateForesightHitWear(int creatureLevel, bool isBoss, bool isMiniBoss)
        {
            return ForesightWearPerHit * CreatureThreatMultiplier(creatureLevel, isBoss, isMiniBoss);
        }

        /// <summary>
        /// Anything at or below 0.001 counts as broken, so a tiny positive remainder left by
        /// per-frame subtraction does not keep the eye working.
        /// </summary>
        public static bool IsOperational(float currentDurability)
        {
            return currentDurability > 0.001f;
        }
    }
}
