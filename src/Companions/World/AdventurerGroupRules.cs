/*
 * Stateless constants and functions for adventurer groups, used by the spawner in
 * AdventurerMissionGroups: biome ranking, rolled rank and size, seasonal spawn chance, a
 * three-phase state machine, member placement and location matching. Rolls, clock values and
 * distances come in as arguments, so every result depends only on its inputs.
 */
using System;

namespace PRIRONOR.Companions.World
{
    // Regras puras dos grupos de aventureiros: bioma, força, tamanho, chance, fases e posições.
    public static class AdventurerGroupRules
    {
        /// <summary>
        /// Biome values are distinct bit flags. BiomeRank accepts only single values, so a combined
        /// value such as Meadows | Swamp (3) ranks -1.
        /// </summary>
        public const int Meadows = 1;
        public const int Swamp = 2;
        public const int Mountain = 4;
        public const int BlackForest = 8;
        public const int Plains = 16;
        public const int AshLands = 32;
        public const int DeepNorth = 64;
        public const int Mistlands = 512;
        public const float BaseChance = 0.35f;
        public const float WeakChance = 0.3f;
        public const float StrongerChance = 0.25f;
        public const float MinimumDistance = 60f;
        public const float MaximumDistance = 150f;
        /// <summary>
        /// Minutes. AdventurerMissionGroups multiplies this by 60, giving 1800 s between attempts
        /// at one location.
        /// </summary>
        public const float RetryMinutes = 30f;
        /// <summary>
        /// World days 0 and 1 are spawn-free, because Chance returns 0 while worldDay &lt; 2.
        /// </summary>
        public const int GraceDays = 2;
        /// <summary>
        /// Phase ids are plain ints, and NextPhase treats any other value as Travelling.
        /// </summary>
        public const int Attacking = 0;
        public const int Travelling = 1;
        public const int Camping = 2;
        /// <summary>
        /// Seconds of calm before leaving Attacking; DayCamp is the same for leaving Camping.
        /// </summary>
        public const float CalmToLeave = 40f;
        public const float DayCamp = 90f;
        /// <summary>
        /// Distance from the anchor that counts as arrived. RequiresTravel treats it as a strict
        /// threshold.
        /// </summary>
        public const float Arrived = 12f;
        public const float ArrivalDistance = Arrived;
        public const int MemberCount = 4;

        /// <summary>
        /// Matches compares these substrings against lower-cased location prefab names.
        /// </summary>
        public static readonly string[] Places = { "village", "goblincamp", "greydwarf_camp", "swamphut", "ruin",
                                                   "tower", "charred", "fortress", "excavation", "giant",
                                                   "morgenhole" };

        /// <summary>
        /// Maps single biome flags to ranks 0–6 in the listed order. AshLands and DeepNorth share
        /// rank 6, and any other value gives -1.
        /// </summary>
        public static int BiomeRank(int biome)
        {
            switch (biome)
            {
                case Meadows: return 0;
                case BlackForest: return 1;
                case Swamp: return 2;
                case Mountain: return 3;
                case Plains: return 4;
                case Mistlands: return 5;
                case AshLands:
                case DeepNorth: return 6;
                default: return -1;
            }
        }

        // Um grupo pode vir um degrau abaixo ou acima do bioma.
        public static int GroupRank(int biomeRank, double roll, double weak)
        {
            if (biomeRank < 0) return -1;
            // Example with weak 0.3: a roll of 0.2 drops one rank, floored at 0. A roll of 0.4
            // falls in [0.3, 0.55) and rises one rank, capped at 6. A roll of 0.7 keeps the biome
            // rank.
            if (roll < weak) return Math.Max(0, biomeRank - 1);
            if (roll < weak + StrongerChance) return Math.Min(6, biomeRank + 1);
            return biomeRank;
        }

        public static int Size(double roll)
        {
            // A roll below 0.5 gives 3 members, anything else gives 4.
            return roll < 0.5 ? 3 : 4;
        }

        public static float SeasonFactor(int season)
        {
            // Season 1 raises the chance by 15% and season 3 halves it; every other season leaves
            // it unchanged.
            if (season == 1) return 1.15f;
            if (season == 3) return 0.5f;
            return 1f;
        }

        public static float Chance(float configured, int season, long worldDay)
        {
            // Example: configured 0.35 gives 0.4025 in season 1 and 0.175 in season 3. Negative
            // values clamp to 0, and the product is capped at 1.
            if (worldDay < GraceDays) return 0f;
            return Math.Min(1f, Math.Max(0f, configured) * SeasonFactor(season));
        }

        public static bool RequiresTravel(int groupId, bool hired, int phase, float anchorDistance)
        {
            // Only unhired group members in Attacking or Travelling need to travel, and only when
            // the anchor distance is finite and over 12. NaN or infinite distances mean no travel.
            if (groupId == 0 || hired) return false;
            if (phase != Attacking && phase != Travelling) return false;
            if (float.IsNaN(anchorDistance) || float.IsInfinity(anchorDistance)) return false;
            return anchorDistance > Arrived;
        }

        public static int NextPhase(int phase, float calmSeconds, bool arrived, bool destinationIsVillage, bool night)
        {
            // Attacking turns to Camping after CalmToLeave seconds of calm. Travelling waits for
            // arrival, then attacks a village or camps anywhere else. Camping leaves only after
            // DayCamp seconds of calm and not at night.
            switch (phase)
            {
                case Attacking:
                    return calmSeconds >= CalmToLeave ? Camping : Attacking;
                case Travelling:
                    if (!arrived) return Travelling;
                    return destinationIsVillage ? Attacking : Camping;
                case Camping:
                    return calmSeconds >= DayCamp && !night ? Travelling : Camping;
                default:
                    return Travelling;
            }
        }

        // Posição de cada membro num círculo em volta da âncora.
        public static void Ring(int index, int total, out float dx, out float dz)
        {
            // Max(1, total) avoids division by zero. Index 0 lands at (0, 2.5), and with total 4,
            // index 1 lands at (2.5, 0).
            var angle = 2.0 * Math.PI * index / Math.Max(1, total);
            dx = (float)(Math.Sin(angle) * 2.5);
            dz = (float)(Math.Cos(angle) * 2.5);
        }

        // Locais do próprio mod (prefixo mt_) nunca contam.
        public static bool Matches(string location, string[] parts)
        {
            if (string.IsNullOrEmpty(location) || parts == null) return false;
            var name = location.ToLowerInvariant();
            // The check is case-insensitive and substring-based, so "GoblinCamp2" matches
            // "goblincamp". Parts that are blank after trimming are skipped.
            if (name.StartsWith("mt_", StringComparison.Ordinal)) return false;
            for (var i = 0; i < parts.Length; i++)
            {
                var part = parts[i].Trim().ToLowerInvariant();
                if (part.Length > 0 && name.Contains(part)) return true;
            }
            return false;
        }
    }
}
