/*
 * Pure rules for roaming bandit bands: rank from biome, band size and level rolls, surrender,
 * spawn chance, the switch between roaming and camping, and the gear and weapon tables picked by
 * rank and squad role. Every method is static, and randomness arrives as roll or seed arguments,
 * so the same inputs give the same result. Rank is the common unit: BiomeRank turns a biome into 0
 * to 6, the member, leader and renegade methods adjust it, and the equipment methods clamp it into
 * the table rows.
 */
using System;
using PRIRONOR.Foundation.Public.World;

namespace PRIRONOR.Guild.Encounters
{
    public static class GuildBanditRules
    {
        // Heightmap.Biome bit flags.
        public const int Meadows = 1 << 0;
        public const int Swamp = 1 << 1;
        public const int Mountain = 1 << 2;
        public const int BlackForest = 1 << 3;
        public const int Plains = 1 << 4;
        public const int AshLands = 1 << 5;
        public const int DeepNorth = 1 << 6;
        public const int Mistlands = 1 << 9;

        public const float SpawnEverySeconds = 60f;
        public const float MinimumDistance = 70f;
        public const float MaximumDistance = 140f;
        public const float ExistingBandRadius = 250f;
        public const float GuildCampSafeRadius = 220f;
        /// <summary>
        /// World days before which ChancePerMinute returns 0.
        /// </summary>
        public const int GraceDays = 3;
        public const float BaseChancePerMinute = 0.04f;
        /// <summary>
        /// Health fraction at or below which a bandit surrenders. A member whose leader is dead
        /// uses the higher SurrenderLeaderDeadRatio instead.
        /// </summary>
        public const float SurrenderHealthRatio = 0.25f;
        public const float SurrenderLeaderDeadRatio = 0.38f;
        public const float AllyFightRadius = 40f;

        #region Follower defense

        /// <summary>
        /// A follower defends when it is not following, or stays close to its
        /// leader, and is either not peaceful or was recently attacked.
        /// </summary>
        public static bool CanDefendFollower(bool peaceful, bool recentAggressor, bool following, float leaderDistance)
        {
            // For example, a peaceful follower 10 m from its leader defends only if it was
            // recently attacked, and at 15 m it does not defend while following.
            return (!following || leaderDistance <= 12f) && (!peaceful || recentAggressor);
        }

        #endregion

        public static int BiomeRank(int biome)
        {
            // Only exact single flag values match, so a combined biome mask returns -1. AshLands
            // and DeepNorth share the top rank, 6.
            switch (biome)
            {
                case Meadows:
                    return 0;
                case BlackForest:
                    return 1;
                case Swamp:
                    return 2;
                case Mountain:
                    return 3;
                case Plains:
                    return 4;
                case Mistlands:
                    return 5;
                case AshLands:
                case DeepNorth:
                    return 6;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// The rank comes from where the camp is; half of the rolls push a
        /// member one step below it.
        /// </summary>
        public static int MemberRank(int biomeRank, double roll)
        {
            // BiomeRank 3 with roll 0.3 gives 2, and with roll 0.7 gives 3. Rank 0 stays 0, and
            // results are capped at 5.
            if (biomeRank < 0) return -1;

            return Math.Min(5, Math.Max(0, biomeRank - (roll < 0.5 ? 1 : 0)));
        }

        /// <summary>The captain of a camp gets one or two ranks above the camp.</summary>
        public static int LeaderRank(int biomeRank, double roll)
        {
            // A roll below 0.6 adds one rank, otherwise two, capped at 6. A negative biome rank
            // returns -1.
            return biomeRank < 0 ? -1 : Math.Min(6, biomeRank + (roll < 0.6 ? 1 : 2));
        }

        /// <summary>Three to five members per camp.</summary>
        public static int BandSize(double roll)
        {
            // The roll is clamped to 0..0.999, which yields 0, 1 or 2 extra members: 0.5 gives 4,
            // and 1.0 clamps to give 5.
            return 3 + (int)(Math.Max(0.0, Math.Min(0.999, roll)) * 3);
        }

        // Level distribution, skewed toward the low levels. Leaders start higher.
        public static int Level(bool leader, double roll)
        {
            if (!leader)
            {
                // Members: 60% level 1, 25% level 2, 9% level 3, 4% level 4, 1.5% level 6, 0.5%
                // level 8. Levels 5 and 7 are never produced.
                return roll < 0.60 ? 1 : roll < 0.85 ? 2 : roll < 0.94 ? 3 : roll < 0.98 ? 4 : roll < 0.995 ? 6 : 8;
            }

            // Leaders: 60% level 3, 20% level 4, 15% level 6, 5% level 8.
            return roll < 0.60 ? 3 : roll < 0.80 ? 4 : roll < 0.95 ? 6 : 8;
        }

        public static int EquipmentRank(int guildRank, int level)
        {
            // Level 8 and above gets rank 6. Other levels get the higher of the guild rank and the
            // rank BanditStarProgressionRules gives for the level, clamped to 0..6.
            if (level >= 8) return 6;
            return Math.Max(0, Math.Min(6, Math.Max(guildRank, BanditStarProgressionRules.Rank(level))));
        }

        public static int MartialRank(int guildRank, int level)
        {
            // Level 8 and above gets 7, one past the 0..6 clamp that holds for every other level.
            if (level >= 8) return 7;
            return Math.Max(0, Math.Min(6, guildRank));
        }

        public static float SeasonFactor(WorldSeason season)
        {
            // Seasons not listed use 1.1.
            switch (season)
            {
                case WorldSeason.Winter:
                    return 0.4f;
                case WorldSeason.Spring:
                    return 0.8f;
                case WorldSeason.Summer:
                    return 1.2f;
                default:
                    return 1.1f;
            }
        }

        public static float ChancePerMinute(float configured, WorldSeason season, long worldDay, bool nearGuildCamp)
        {
            // Zero during the first GraceDays world days, near a guild camp, or when the
            // configured chance is not positive. Otherwise, 0.04 in summer gives 0.048, and the
            // result is capped at 1.
            if (configured <= 0f || worldDay < GraceDays || nearGuildCamp) return 0f;

            return Math.Min(1f, configured * SeasonFactor(season));
        }

        public static bool ShouldSurrender(
            float health,
            float maxHealth,
            bool isLeader,
            bool leaderDead,
            bool alreadySurrendered,
            bool alreadyFollower)
        {
            // Bandits that have already surrendered or are followers never surrender again.
            if (alreadySurrendered || alreadyFollower) return false;
            // Reject invalid or unset health values before taking the ratio.
            if (float.IsNaN(health) || float.IsNaN(maxHealth) || maxHealth <= 0f || health <= 0f) return false;

            // Health of 30 out of 100 is 0.3, which makes a member whose leader is dead surrender,
            // but no one else.
            var threshold = !isLeader && leaderDead ? SurrenderLeaderDeadRatio : SurrenderHealthRatio;
            return health / maxHealth <= threshold;
        }

        #region Camp day and night cycle

        public const int Roaming = 0;
        public const int Camping = 1;

        /// <summary>
        /// After 300 s of roaming a band must camp, and by day it leaves camp only after 120 s
        /// there.
        /// </summary>
        public const float RoamBeforeCamp = 300f;
        public const float DayCamp = 120f;

        /// <summary>
        /// Phase switching with hysteresis: night or a long roam sends a roamer
        /// to camp, and a camp only disperses by day after a while in camp.
        /// </summary>
        public static int Phase(int phase, float secondsInPhase, bool night)
        {
            // A roamer at 100 s by day keeps roaming, while at night it camps at once. A camper at
            // 60 s by day stays, and at 130 s by day it roams.
            if (phase == Roaming)
            {
                return night || secondsInPhase >= RoamBeforeCamp ? Camping : Roaming;
            }

            return !night && secondsInPhase >= DayCamp ? Roaming : Camping;
        }

        #endregion

        #region Renegade former followers

        public const int MinimumRenegadeRank = 2;

        /// <summary>A renegade band's rank, never below the minimum renegade rank.</summary>
        public static int RenegadeRank(int biomeRank, double roll)
        {
            // This also raises the -1 that MemberRank returns for an unknown biome to 2.
            return Math.Max(MinimumRenegadeRank, MemberRank(biomeRank, roll));
        }

        #endregion

        public static string[] Equipment(int rank)
        {
            // Rank is clamped to the table rows, so out-of-range ranks get row 0 or row 6. The
            // returned array is the Gear row itself, not a copy.
            return Gear[Math.Max(0, Math.Min(Gear.Length - 1, rank))];
        }

        public static string[] EquipmentForRole(int rank, BanditSquadRole role)
        {
            // Archers, flankers and trappers get light armor, and mages and support get robes, in
            // the first four slots (helmet, chest, legs, cape). The weapon and shield slots still
            // come from Gear, and any other role gets the Gear row unchanged.
            var armor = Equipment(rank);
            var light = Math.Max(0, Math.Min(LightGear.Length - 1, rank));
            var role_armor = role == BanditSquadRole.Archer || role == BanditSquadRole.Flanker || role == BanditSquadRole.Trapper
                ? LightGear[light]
                : role == BanditSquadRole.Mage || role == BanditSquadRole.Support
                    ? RobeGear[light]
                    : null;
            if (role_armor == null) return armor;
            // Cloned so the overwrite does not change the shared Gear row.
            var result = (string[])armor.Clone();
            for (var i = 0; i < role_armor.Length; i++) result[i] = role_armor[i];
            return result;
        }

        public static string WeaponFor(int rank, int seed, bool isLeader)
        {
            var pool = WeaponPool[Math.Max(0, Math.Min(WeaponPool.Length - 1, rank))];
            // Unsigned arithmetic wraps rather than overflowing, and leaders add 7 to the product.
            // If a leader draws a knife it falls back to pool[0], which is not a knife in any row
            // of these tables.
            var index = (int)(((uint)seed * 2654435761u + (uint)(isLeader ? 7 : 0)) % pool.Length);
            var pick = pool[index];

            // The captain does not carry a knife.
            return isLeader && pick.StartsWith("Knife", StringComparison.Ordinal) ? pool[0] : pick;
        }

        // Each role has its own weapon line; other roles take a melee weapon
        // from the pool, skipping bows and knives.
        public static string WeaponForRole(int rank, int seed, BanditSquadRole role)
        {
            // Every role table has seven entries, so clamping by Bows.Length fits each of them.
            // Flankers pass the unclamped rank to GuildBanditSquadRules.Dagger.
            var clamped = Math.Max(0, Math.Min(Bows.Length - 1, rank));
            if (role == BanditSquadRole.Swordsman) return Swords[clamped];
            if (role == BanditSquadRole.Front) return FrontWeapons[clamped];
            if (role == BanditSquadRole.Archer) return Bows[clamped];
            if (GuildBanditSquadRules.IsCaster(role)) return Foci[clamped];
            if (role == BanditSquadRole.Flanker) return GuildBanditSquadRules.Dagger(rank);
            if (role == BanditSquadRole.Trapper) return Spears[clamped];

            // Other roles scan the pool from a seed-chosen start, wrapping around, and take the
            // first entry that is neither a bow nor a knife.
            var pool = WeaponPool[Math.Max(0, Math.Min(WeaponPool.Length - 1, rank))];
            var start = (int)((uint)seed % (uint)pool.Length);
            for (var i = 0; i < pool.Length; i++)
            {
                var pick = pool[(start + i) % pool.Length];
                if (!pick.StartsWith("Bow", StringComparison.Ordinal) && !pick.StartsWith("Knife", StringComparison.Ordinal)) return pick;
            }

            return pool[0];
        }

        /// <summary>
        /// True for weapons that need both hands: battleaxes, the Krom
        /// greatsword, bows and atgeirs.
        /// </summary>
        public static bool IsTwoHandedWeapon(string weaponPrefab)
        {
            if (string.IsNullOrEmpty(weaponPrefab)) return false;

            return weaponPrefab == "Battleaxe"
                || weaponPrefab == "BattleaxeCrystal"
                || weaponPrefab == "THSwordKrom"
                || weaponPrefab.StartsWith("Bow", StringComparison.Ordinal)
                || weaponPrefab.StartsWith("Atgeir", StringComparison.Ordinal);
        }

        #region Helpers

        public static void RingSpot(int index, int total, float radius, out float dx, out float dz)
        {
            // Spreads total points evenly on a circle, with index 0 on the +z axis. Index 1 of 4
            // at radius 10 gives dx 10 and dz about 0, and a total below 1 counts as 1.
            var angle = 2.0 * Math.PI * index / Math.Max(1, total);
            dx = (float)(Math.Sin(angle) * radius);
            dz = (float)(Math.Cos(angle) * radius);
        }

        internal static bool IsHelmet(string prefab)
        {
            return prefab != null && prefab.StartsWith("Helmet", StringComparison.Ordinal);
        }

        internal static string Title(int seed, bool leader, string[] names, string[] nicknames, string fallback)
        {
            // With no names the fallback is returned, and with no nicknames only the name.
            if (names == null || names.Length == 0) return fallback;

            // The name index comes from the hashed seed and the nickname index from the same hash
            // shifted right by 11 bits, so one seed sets both.
            var hash = (uint)(seed * 2654435761u);
            var name = names[hash % (uint)names.Length];
            if (nicknames == null || nicknames.Length == 0) return name;

            var nick = nicknames[(hash >> 11) % (uint)nicknames.Length];
            return name + " «" + nick + "»";
        }

        #endregion

        #region Equipment tables

        // Armor, cape, weapon and shield by rank 0 to 6.
        private static readonly string[][] Gear =
        {
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide", "AxeFlint", "ShieldWood" },
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide", "AxeBronze", "ShieldBronzeBuckler" },
            new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeTrollHide", "MaceBronze", "ShieldBronzeBuckler" },
            new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "CapeWolf", "Battleaxe", "ShieldBanded" },
            new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf", "MaceSilver", "ShieldSilver" },
            new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLox", "AxeBlackMetal", "ShieldBlackmetal" },
            new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather", "AxeJotunBane", "ShieldCarapace" },
        };

        // Weapon pool by rank 0 to 6.
        private static readonly string[][] WeaponPool =
        {
            new[] { "AxeFlint", "Club", "SpearFlint", "AxeFlint", "Club", "KnifeFlint" },
            new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "AtgeirBronze", "SwordBronze" },
            new[] { "SwordIron", "MaceIron", "AxeIron", "SpearElderbark", "AtgeirIron", "Battleaxe" },
            new[] { "SwordSilver", "MaceSilver", "SpearWolfFang", "Battleaxe", "AtgeirIron", "SwordSilver" },
            new[] { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle", "AtgeirBlackmetal", "BattleaxeCrystal", "SwordBlackmetal" },
            new[] { "SwordMistwalker", "AxeJotunBane", "SpearCarapace", "AtgeirHimminAfl", "THSwordKrom", "MaceNeedle" },
            new[] { "SwordMistwalker", "THSwordKrom", "AxeJotunBane", "AtgeirHimminAfl", "BattleaxeCrystal", "MaceNeedle", "KnifeSkollAndHati", "BowSpineSnap" },
        };

        /// <summary>
        /// Light armor by rank 0 to 6, in the same slot order as the first four Gear entries.
        /// </summary>
        private static readonly string[][] LightGear =
        {
            new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" },
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeTrollHide" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeWolf" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeLox" },
            new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather" },
        };

        /// <summary>
        /// Robe sets for mages and support, by rank, in the same slot order.
        /// </summary>
        private static readonly string[][] RobeGear =
        {
            new[] { "HelmetLeather", "ArmorRagsChest", "ArmorRagsLegs", "CapeDeerHide" },
            new[] { "HelmetTrollLeather", "ArmorRagsChest", "ArmorTrollLeatherLegs", "CapeTrollHide" },
            new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "CapeLinen" },
            new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs", "CapeLinen" },
            new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs", "CapeLinen" },
            new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" },
            new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs", "CapeFeather" },
        };

        /// <summary>
        /// Weapons for each role by rank 0 to 6, looked up by WeaponForRole after clamping.
        /// </summary>
        private static readonly string[] Swords =
        {
            "SwordBronze", "SwordBronze", "SwordIron",
            "SwordSilver", "SwordBlackmetal", "SwordMistwalker", "THSwordKrom"
        };
        private static readonly string[] FrontWeapons =
        {
            "AxeFlint", "AxeBronze", "MaceBronze", "MaceIron", "MaceSilver", "AxeBlackMetal", "AxeJotunBane"
        };
        private static readonly string[] Bows =
        {
            "Bow", "BowFineWood", "BowHuntsman", "BowHuntsman", "BowDraugrFang", "BowSpineSnap", "BowSpineSnap"
        };
        private static readonly string[] Spears =
        {
            "SpearFlint", "SpearBronze", "SpearBronze", "SpearElderbark", "SpearWolfFang", "SpearCarapace", "SpearCarapace"
        };
        /// <summary>
        /// Caster foci by rank, returned for any role that GuildBanditSquadRules.IsCaster accepts.
        /// </summary>
        private static readonly string[] Foci =
        {
            "MT_VaritaAprendiz", "MT_BastonAprendiz", "MT_BastonAprendiz", "MT_BastonAdepto", "MT_BastonAdepto", "MT_BastonMaestro", "MT_BastonArchimago"
        };

        #endregion
    }
}
