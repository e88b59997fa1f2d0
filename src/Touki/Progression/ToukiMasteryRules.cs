/*
 * Mastery rules for awakened Touki: level 10 counts as mastered and boosts mantle power and
 * regeneration by 1.5 while the mantle is active.
 */
using System;

namespace PRIRONOR.Touki.Progression
{
    public static class ToukiMasteryRules
    {
        public const int MaxLevel = 10;
        public const float MaxLevelMantleBoost = 1.5f;
        public const float HealthRegenPerLevel = 0.1f;

        public static bool IsMastered(bool awakened, int level)
        {
            return awakened && level >= MaxLevel;
        }

        public static bool MantleVisible(bool awakened, bool mantleActive, bool dead)
        {
            return awakened && mantleActive && !dead;
        }

        public static float MantlePower(bool awakened, int level, bool mantleActive)
        {
            if (!awakened) return 0f;
            // Unawakened gives 0. With the mantle active, mastered gives 1.5 and otherwise 1; with
            // it inactive, mastered gives 1 and otherwise 0.
            return mantleActive ? (IsMastered(awakened, level) ? MaxLevelMantleBoost : 1f) : (IsMastered(awakened, level) ? 1f : 0f);
        }

        public static float HealthRegen(bool awakened, int level, bool mantleActive)
        {
            if (!awakened || level <= 0) return 0f;
            float baseRegen = Math.Min(level, MaxLevel) * HealthRegenPerLevel;
            // Level 7 gives 0.7; level 12 counts as 10, giving 1.0, or 1.5 with the mantle.
            return IsMastered(awakened, level) && mantleActive ? baseRegen * MaxLevelMantleBoost : baseRegen;
        }
    }
}
