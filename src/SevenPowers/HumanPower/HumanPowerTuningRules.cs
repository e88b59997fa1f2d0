using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.SevenPowers.HumanPower
{
    /// <summary>
    /// The modder-facing numbers for the God-rank masters, in one place.
    ///
    /// A modder tuning "Orsted's health" or "Badigadi's speed" edits a named
    /// number here and changes nothing else.
    /// </summary>
    public static class HumanPowerTuningRules
    {
        // Health.
        public const float TechniqueGodHealth = 30000f;
        /// <summary>
        /// Each health value feeds only the master that reads it; the five figures do not depend on
        /// one another.
        /// </summary>
        public const float DemonGodHealth     = 16000f;
        public const float DeathGodHealth     = 14000f;
        public const float SwordGodHealth     = 12000f;
        public const float KalmanHealth       = 10000f;

        // Locomotion.
        public const float TechniqueGodSpeed = 6f;
        public const float TechniqueGodRunSpeed = 12f;
        public const float DemonGodSpeed     = 5f;
        public const float DemonGodRunSpeed  = 10f;
        public const float DeathGodSpeed     = 5.8f;
        public const float DeathGodRunSpeed  = 11.5f;
        public const float SwordGodSpeed     = 6.2f;
        public const float SwordGodRunSpeed  = 12.5f;
        public const float KalmanSpeed       = 5.5f;
        public const float KalmanRunSpeed    = 10.5f;

        // Technique masters.
        public const float TechniqueGodSlashCooldown   = 5.5f;
        public const float TechniqueGodStompCooldown   = 7f;

        // Mana and cooldowns.
        public const float DemonGodMaxMana = 4000f;
        public const float DemonGodManaRegen = 35f;
        public const float DemonGodSpellCooldown = 3.2f;
        public const float DemonGodMeleeCooldown = 1.2f;
        public const float DeathGodSlashCooldown = 5.5f;
        public const float SwordGodLightSwordCooldown = 4.5f;
        public const float KalmanGravityCooldown      = 6f;

        /// The God-rank dodge: a brief sideways slip.
        public const float DodgeCooldown = 3.5f;
        public const float DodgeSeconds  = 0.65f;
        public const float DodgeDistance = 2.5f;

        /// <summary>
        /// Ranks with no case of their own (2, 3 and anything out of range) get the default 0.30.
        /// </summary>
        public static float DodgeChanceForRank(int rank)
        {
            switch (rank)
            {
                case 1:                           return 0.45f;
                // Rank 4 matches the default value, yet keeps its own case so it can be tuned
                // separately.
                case 4:  /* Demon God */          return 0.30f;
                case 5:  /* Death God */          return 0.40f;
                case 6:                           return 0.38f;
                case 7:                           return 0.35f;
                default:                          return 0.30f;
            }
        }

        /// <summary>
        /// Carries a master's dodge into the shared melee layer.
        ///
        /// Pursuit reach stays with the caller: it differs per master and is the one
        /// value in the tuning that is not just a probability.
        /// </summary>
        public static NpcMeleeTuning TuningForRank(int rank, float pursuitReach = 2.2f)
        {
            // The boolean argument is true only for rank 4, so the Demon God is the only master
            // whose melee tuning differs here.
            return NpcMeleeTuning.WithEvasion(
                DodgeChanceForRank(rank),
                DodgeCooldown,
                DodgeSeconds,
                DodgeDistance,
                rank == 4,
                pursuitReach,
                true);
        }
    }
}
