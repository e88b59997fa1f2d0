namespace PRIRONOR.Monsters.Tactics
{
    // Which legged foes are allowed to dodge with a short hop. Membership is explicit: a prefab opts
    // in by naming one of these families, never because its body shape happens to look right.
    public static class MonsterJumpRules
    {
        private static readonly string[] Families =
        {
            "Skeleton", "Draugr", "Goblin", "Charred", "Greyling", "Greydwarf",
            "Wolf", "Fenring", "Ulv", "Asksvin", "Boar", "Neck", "Lynx"
        };

        // Casters and heavy hitters stay put instead of hopping out to dodge.
        private static readonly string[] Excluded =
        {
            "GoblinBrute", "GoblinShaman", "CharredMage", "CharredWarlock", "Charred_Mage", "Charred_Warlock", "Greydwarf_Elite"
        };

        /// <summary>
        /// Flyers and heavy bodies never hop; the exclusion list is checked before the family list.
        /// </summary>
        public static bool Eligible(string prefab, bool flying, bool heavy)
        {
            return !flying
                && !heavy
                && !string.IsNullOrEmpty(prefab)
                && !TacticsRules.MatchesPrefix(prefab, Excluded)
                && TacticsRules.MatchesPrefix(prefab, Families);
        }

        // Barely moved while still short of its stopping distance.
        public static bool Blocked(float movedSquared, float distance, float tolerance)
        {
            // Less than 0.3 units moved while still more than half a unit beyond the stopping
            // tolerance.
            return movedSquared < 0.3f * 0.3f && distance > tolerance + 0.5f;
        }
    }
}
