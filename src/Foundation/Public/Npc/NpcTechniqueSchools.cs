namespace PRIRONOR.Foundation.Public.Npc
{
    /// <summary>Bit values of an adventurer's composed melee study programme.
    /// A zero mask means that no study opinion exists and Valheim's readiness
    /// remains authoritative. Positive masks may only narrow readiness.</summary>
    public static class NpcTechniqueSchools
    {
        public const int Sword = 1 << 0;
        public const int Water = 1 << 1;
        public const int North = 1 << 2;
        public const int Fists = 1 << 3;
        public const int Gravity = 1 << 4;
        public const int WeaponArts = 1 << 5;
        public const int AllSwordStyles = Sword | Water | North;
        public const int All = Sword | Water | North | Fists | Gravity | WeaponArts;

        /// <summary>Maps the external sword style order (0, 1, 2) to its school bit.</summary>
        public static int StyleBit(int style)
        {
            switch (style)
            {
                case 0: return Sword;
                case 1: return Water;
                case 2: return North;
                // An unknown style maps to 0, which Allows treats as no bit. With a positive mask,
                // that is refused.
                default: return 0;
            }
        }

        /// <summary>A missing/zero mask is permission-preserving; otherwise only
        /// an exact set bit may narrow Valheim's own ready-state result.</summary>
        public static bool Allows(int mask, int bit)
        {
            // Negative masks, not only zero, also allow everything.
            return mask <= 0 || (mask & bit) != 0;
        }

        /// <summary>Normalises the pace multiplier consumed by a provider.
        /// Non-positive and NaN values have no authority.</summary>
        public static float Pace(float pace)
        {
            // NaN fails every comparison, so it is checked explicitly.
            if (pace <= 0f || float.IsNaN(pace)) return 1f;
            if (pace < 0.2f) return 0.2f;
            // The result is clamped to 0.2 to 1. For example, 0.1 becomes 0.2 and 3 becomes 1.
            return pace > 1f ? 1f : pace;
        }
    }
}
