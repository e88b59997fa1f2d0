/*
 * Numeric model for mini-bosses and wild star levels: rank clamping to 1–3, the Valheim level each
 * rank maps to, and size, health, damage and attack-speed factors. It also covers fury, loot caps,
 * replacement and pack sizing. Level clamps player level to 0–100, with NaN as 0, and the per-rank
 * tables are read through Rank. HealthBonusMultiplier, DamageBonusMultiplier and PowerHealthExtra
 * are mutable statics shared by every caller, and they scale how much of each bonus applies.
 */
using System;
using PRIRONOR.Shared.Progression;

namespace PRIRONOR.Monsters.MiniBosses
{
    /// <summary>Pure, host-independent model. Runtime code decides if a server is the authority;
    /// these functions only describe deterministic behavior.</summary>
    public static class MiniBossRules
    {
        /// <summary>
        /// Read through Rank, ranks 1 to 3 give Valheim levels 3, 4 and 6.
        /// </summary>
        private static readonly int[] LevelByRank = { 1, 3, 4, 6 };
        private static readonly float[] Scale = { 1f, 1.08f, 1.14f, 1.2f };
        private static readonly float[] Health = { 1f, 2f, 3f, 4f };
        private static readonly float[] Damage = { 1f, 1.5f, 2f, 2.5f };
        private static readonly float[] AttackSpeed = { 1f, 1.12f, 1.2f, 1.3f };
        private static readonly string[] Colors = { "#FFFFFF", "#6FB8FF", "#C77DFF", "#FFB347" };

        /// <summary>
        /// Extra health share per player level: at player level 100 health is multiplied by a
        /// further 1.5.
        /// </summary>
        public static float PowerHealthExtra = 0.5f;

        /// <summary>
        /// These scale only the part of a factor above 1 (see Bonus); negative values act as 0.
        /// </summary>
        public static float HealthBonusMultiplier = 1f;
        public static float DamageBonusMultiplier = 1f;

        /// <summary>Minimum player level for a mini-boss to exist (no unprepared players).</summary>
        public const float MinimumPower = 20f;
        public const int MaxRank = 3;
        public const int MaxStars = 5;
        public const int MaxValheimLevel = 6;
        public const int SpawnLines = 6;
        public const int ReplacementLines = 3;
        public const float HitCap = 0.35f;
        public const float FuryHealth = 0.4f;
        public const float FurySpeed = 1.15f;
        public const float MaxAnimSpeed = 1.35f;
        public const float MinPlayerDistance = 40f;
        public const float ReplacementMin = 45f;
        public const float ReplacementMax = 60f;
        public const int PackMax = 2;
        public const float PackRadiusMin = 3f;
        public const float PackRadiusMax = 8f;

        public static bool CanSpawn(float playerLevel)
        {
            return Level(playerLevel) >= MinimumPower;
        }

        public static float NearbyPower(float accumulated, float playerLevel)
            => EncounterPowerRules.NearbyPower(accumulated, playerLevel);

        /// <summary>A direct replacement may never outrank the player's tier.</summary>
        public static int ReplacementRank(int rank, float playerLevel)
        {
            // Example: rank 2 for a level-40 player: ReplacementRank(2) is 3 and RankForLevel(40)
            // is 2, so the result is 2.
            return Math.Min(ReplacementRank(rank), RankForLevel(playerLevel));
        }

        public static int Rank(int r)
        {
            // Ranks of 0 or below become 1, and ranks above 3 become 3.
            return Math.Max(1, Math.Min(MaxRank, r));
        }

        public static float Level(float level)
        {
            return float.IsNaN(level) ? 0f : Math.Max(0f, Math.Min(100f, level));
        }

        public static int ValheimLevel(int rank)
        {
            return LevelByRank[Rank(rank)];
        }

        /// <summary>
        /// Rank 1 gives level 2, or 3 from player level 25; rank 2 gives 4, or 5 from 55; rank 3
        /// always gives 6.
        /// </summary>
        public static int ValheimLevel(int rank, float playerLevel, int generation)
        {
            int r = Rank(rank);
            float level = Level(playerLevel);

            if (r == 1)
            {
                return level >= 25f ? 3 : 2;
            }

            if (r == 2)
            {
                return level >= 55f ? 5 : 4;
            }

            return 6;
        }

        public static int StarsForLevel(int valheimLevel)
        {
            // Stars are the level minus one, limited to 0 through 5.
            return Math.Max(0, Math.Min(MaxStars, valheimLevel - 1));
        }

        public static int PackMemberLevel(int rank, float roll)
        {
            int r = Rank(rank);
            // Example: rank 2 spans 3 to 4, so rolls below 0.5 give 3; rank 1 spans 2 to 3 and
            // rank 3 spans 3 to 5.
            float clamped = float.IsNaN(roll) ? 0f : Math.Max(0f, Math.Min(0.999f, roll));
            int floor = r >= 2 ? 3 : 2;
            int ceiling = Math.Min(MaxStars, r + 2);
            return floor + (int)(clamped * (ceiling - floor + 1));
        }

        /// <summary>
        /// Levels below 2 return 1, levels of 6 and above return 6, and a NaN roll counts as 1 so
        /// it never promotes.
        /// </summary>
        public static int WildStarLevel(int currentLevel, float playerLevel, float roll)
        {
            if (currentLevel < 2)
            {
                return Math.Max(1, currentLevel);
            }

            if (currentLevel >= MaxValheimLevel)
            {
                return MaxValheimLevel;
            }

            float level = Level(playerLevel);
            float clamped = float.IsNaN(roll) ? 1f : Math.Max(0f, Math.Min(1f, roll));
            // Example: player level 50 with roll 0.4 fails the level-70 check but meets 45 with
            // 0.4 < 0.45, so a level-3 creature becomes 5.
            if (currentLevel == 3)
            {
                if (level >= 70f && clamped < 0.25f)
                {
                    return 6;
                }
                if (level >= ReplacementMin && clamped < 0.45f)
                {
                    return 5;
                }
                if (level >= MinimumPower && clamped < 0.65f)
                {
                    return 4;
                }
            }
            else if (currentLevel == 2 && level >= 35f && clamped < HitCap)
            {
                return 3;
            }

            // Level 2 rises to 3 only from player level 35 with a roll under 0.35; all other
            // cases, levels 4 and 5 included, keep their level.
            return Math.Min(MaxValheimLevel, currentLevel);
        }

        public static float StarHealth(int level)
        {
            return Math.Max(1, level);
        }

        public static float StarDamage(int level)
        {
            // Example: level 4 gives 1 + 0.5*3 = 2.5.
            return 1f + 0.5f * Math.Max(0, level - 1);
        }

        public static int RankForLevel(float playerLevel)
        {
            float level = Level(playerLevel);
            if (level >= 70f)
            {
                return 3;
            }
            return level >= 35f ? 2 : 1;
        }

        public static bool CanBe(bool boss, bool tamed, bool player)
        {
            return !boss && !tamed && !player;
        }

        public static bool AllowedHere(float playerDistance, int miniBossesInRadius)
        {
            return playerDistance >= MinPlayerDistance && miniBossesInRadius == 0;
        }

        public static bool Roll(float roll, float chance)
        {
            return roll < Math.Max(0f, Math.Min(1f, chance));
        }

        public static float ScaleFactor(int rank)
        {
            return Scale[Rank(rank)];
        }

        public static float ScaleFactor(int rank, bool armedHumanoid)
        {
            return armedHumanoid ? 1f : ScaleFactor(rank);
        }

        private static float Bonus(float factor, float multiplier)
        {
            return 1f + (factor - 1f) * Math.Max(0f, multiplier);
        }

        public static float HealthFactor(int rank, float playerLevel)
        {
            // Example: rank 3 at player level 60 with default multipliers gives 4 * (1 +
            // 0.5*60/100) = 5.2.
            return Bonus(Health[Rank(rank)], HealthBonusMultiplier) *
                (1f + PowerHealthExtra * Level(playerLevel) / 100f);
        }

        /// <summary>Preserve current HP percentage for all existing mobs. Returns 0 when either maximum is invalid,
        /// so corrupt data can neither heal nor hurt an entity; the caller must leave HP unchanged in that case.</summary>
        public static float RebalancedHealth(float current, float previousMaximum, float maximum)
        {
            if (float.IsNaN(current) || float.IsNaN(previousMaximum) || float.IsNaN(maximum) ||
                float.IsInfinity(current) || float.IsInfinity(previousMaximum) || float.IsInfinity(maximum) ||
                current <= 0f || previousMaximum <= 0f || maximum <= 0f)
            {
                return 0f;
            }

            // Example: 50 of 100 HP moved to a maximum of 300 gives 150; a current value above the
            // old maximum is treated as full health.
            return maximum * Math.Max(0f, Math.Min(1f, current / previousMaximum));
        }

        public static float DamageFactor(int rank)
        {
            return Bonus(Damage[Rank(rank)], DamageBonusMultiplier);
        }

        public static float ExtraHealth(int rank, int level, float playerLevel)
        {
            // Divides the rank's health factor by the star health of the level; e.g. rank 2 at
            // level 4 and player level 0 gives 3 / 4 = 0.75, which can be below 1.
            return HealthFactor(rank, playerLevel) / StarHealth(level);
        }

        public static float ExtraDamage(int rank, int level)
        {
            // Up to level 3 the result is at least 1, and from level 4 at least 1.2; e.g. rank 1
            // at level 4 gives 1.5/2.5 = 0.6, raised to 1.2.
            if (level <= 3)
            {
                return Math.Max(1f, DamageFactor(rank) / StarDamage(level));
            }

            return Math.Max(1.2f, DamageFactor(rank) / StarDamage(level));
        }

        public static float PowerDamage(float baseDamage, int rank, int valheimLevel)
        {
            if (float.IsNaN(baseDamage) || baseDamage <= 0f)
            {
                return 0f;
            }

            float community = DamageFactor(rank);
            float star = 1f + 0.12f * StarsForLevel(valheimLevel);
            return baseDamage * community * star;
        }

        public static float CappedDamage(float baseDamage, float multipliedDamage, float victimMaxHealth)
        {
            // An empty/invalid target profile must never stop the mini-boss from applying its own stat bonus.
            if (victimMaxHealth <= 0f)
            {
                return multipliedDamage;
            }

            // The hit is capped at 35% of the victim's maximum health but never falls below the
            // base; e.g. base 20, multiplied 60 and 100 HP give max(20, min(60, 35)) = 35.
            return Math.Max(baseDamage, Math.Min(multipliedDamage, HitCap * victimMaxHealth));
        }

        public static float SpeedFactor(int rank)
        {
            return 1f;
        }

        public static float AttackFactor(int rank, bool fury)
        {
            // Example: rank 3 in fury gives 1.3*1.15 = 1.495, capped at 1.35.
            return Math.Min(MaxAnimSpeed, AttackSpeed[Rank(rank)] * (fury ? FurySpeed : 1f));
        }

        public static bool Fury(float health, float maxHealth)
        {
            // Fury starts below 40% health; a maximum of zero or less never triggers it.
            return maxHealth > 0f && health / maxHealth < FuryHealth;
        }

        public static string RankColor(int rank)
        {
            return Colors[Rank(rank)];
        }

        public static int ExtraLootCopies(int rank)
        {
            return Rank(rank);
        }

        public static int LootAmount(int generated, int configuredMaximum, int bonus)
        {
            if (generated <= 0)
            {
                return 0;
            }

            // The cap is the configured maximum, at least 1, plus at most one bonus; e.g.
            // generated 5 with maximum 2 and bonus 3 gives 3.
            long cap = Math.Max(1, configuredMaximum) + Math.Max(0, Math.Min(1, bonus));
            return (int)Math.Min(generated, cap);
        }

        public static bool Replacement(int generation, int maxReplacements, float roll, float chance)
        {
            // At most two replacement generations are allowed whatever maxReplacements says, and
            // the chance is clamped to 0–1.
            return generation < Math.Max(0, Math.Min(2, maxReplacements)) && Roll(roll, chance);
        }

        public static int ReplacementRank(int rank)
        {
            return Rank(rank + 1);
        }

        public static int PackSize(int rank, int extra)
        {
            // Rank 1 has no pack unless extra is given; e.g. rank 3 with extra 1 would be 3 and is
            // capped at 2.
            return Math.Max(0, Math.Min(PackMax, Rank(rank) - 1 + extra));
        }
    }
}
