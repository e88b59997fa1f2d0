/*
 * Ranks a monster's AI tier and decides whether it shows the Touki coating, both from its level
 * and mini-boss status.
 */
using PRIRONOR.Monsters.MiniBosses;

namespace PRIRONOR.Monsters.Tactics
{
    public static class MonsterIntelligenceRules
    {
        public const int EliteLevel = 4;

        public static MonsterIntelligence Tier(int level, bool miniBoss, bool armedHumanoid, int tacticalFromStars)
        {
            if (miniBoss || level >= EliteLevel) return MonsterIntelligence.Elite;
            // Stars are clamped to 0..3; for example, level 2 with 3 stars gives 1 >= 3, so the
            // result is Vanilla unless the monster is armed.
            return armedHumanoid || level - 1 >= Clamp(tacticalFromStars)
                ? MonsterIntelligence.Tactical
                : MonsterIntelligence.Vanilla;
        }

        // Mini-bosses and elite-level foes show the Touki coating.
        public static bool ShowsToukiCoating(int level, bool miniBoss) => miniBoss || level >= EliteLevel;

        private static int Clamp(int stars) => stars < 0 ? 0 : stars > 3 ? 3 : stars;
    }
}
