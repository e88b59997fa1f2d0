/*
 * Scores daily kill reputation for one player. GuildKillLog holds the day, capped points, elite
 * count, kills per prefab and claimed notice indexes. Apply first calls Roll, which clears all of
 * these when the day changes, then counts the kill and pays it within the per-prefab, elite and
 * daily limits. Notices rebuilds the day's hunting notices from a hash of player id, day and rank,
 * so only claimed indexes need saving. Save and Load turn the log into a five-field string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Guild.Missions
{
    // Daily kill reputation: every kill pays by the tier of its biome and its
    // stars, capped per day; elites count separately, and daily hunting
    // notices pay a bonus once their kills are in.
    public sealed class GuildKillLog
    {
        /// <summary>
        /// Starts at -1, so a fresh log is rolled by the first Apply for any other day.
        /// </summary>
        public long Day = -1;
        /// <summary>
        /// Only non-elite kill points accumulate here and count against DailyCap; elite kills and
        /// notice rewards are not added.
        /// </summary>
        public int Points;
        public int Elites;
        /// <summary>
        /// Counts every non-harmless kill, including kills that paid nothing, so notices still
        /// progress after the caps are reached.
        /// </summary>
        public readonly Dictionary<string, int> Kills =
            new Dictionary<string, int>(StringComparer.Ordinal);
        public readonly List<int> Claimed = new List<int>();
        public int KillsOf(string prefab) =>
            prefab != null && Kills.TryGetValue(prefab, out int k) ? k : 0;
    }

    public sealed class GuildHuntNotice
    {
        public int Index;
        public string Prefab = string.Empty;
        public string Biome = string.Empty;
        public int Count;
        public int RewardPoints;
    }

    public static class GuildKillRewardRules
    {
        public const int KillsPerPrefabPerDay = 10;
        public const int ElitesPerDay = 10;
        public const int EliteStars = 2;
        public const float EliteMultiplier = 3f;
        public const float BanditMultiplier = 1.5f;
        public const float ContractZoneMultiplier = 1.5f;
        public const float StarBonus = 0.5f;
        public const string SaveKey = "PRIRONOR.Guild.KillLog.v1";

        // Valheim biome order, easiest to hardest.
        private static readonly string[] Biomes =
            { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands" };
        /// <summary>
        /// Reputation per tier, parallel to Biomes: a Plains kill is worth 6 before multipliers.
        /// </summary>
        private static readonly int[] BiomeValue = { 1, 2, 3, 4, 6, 8, 10 };
        private static readonly string[] Harmless = { "Deer", "Hare", "Hen", "Chicken", "Bird", "Crow", "Seagal", "Fish" };
        /// <summary>
        /// One prey row per tier, in the same order as Biomes, for Notices to pick from.
        /// </summary>
        private static readonly string[][] NoticePrey = new string[][]
        {
            new[] { "Boar", "Neck", "Greyling" },
            new[] { "Greydwarf", "Greydwarf_Shaman", "Skeleton" },
            new[] { "Draugr", "Blob", "Leech", "Surtling" },
            new[] { "Wolf", "Hatchling", "Fenring", "Ulv" },
            new[] { "Goblin", "Deathsquito", "BlobTar", "Lox" },
            new[] { "Seeker", "Tick" },
            new[] { "Charred_Melee", "Charred_Archer", "Asksvin"}
        };

        private static int Bound(int rank) => Math.Max(0, Math.Min(6, rank));

        // The reputation tier a biome pays (Ocean sits with the Swamp tier,
        // the Deep North with the Ash Lands).
        public static int BiomeTier(string biome)
        {
            if (string.IsNullOrEmpty(biome)) return -1;
            for (int i = 0; i < Biomes.Length; i++)
                if (string.Equals(Biomes[i], biome, StringComparison.OrdinalIgnoreCase)) return i;
            if (string.Equals(biome, "Ocean", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(biome, "DeepNorth", StringComparison.OrdinalIgnoreCase)) return 6;
            return -1;
        }

        /// <summary>
        /// Kills below this tier pay nothing. The tier follows the clamped rank but stops at 5, so
        /// rank 2 ignores Meadows and Black Forest prey, and rank 6 still pays for Mistlands.
        /// </summary>
        public static int MinimumTier(int rank) => Math.Min(Biomes.Length - 2, Bound(rank));

        public static bool IsHarmless(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return true;
            for (int i = 0; i < Harmless.Length; i++)
                if (string.Equals(Harmless[i], prefab, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Stars are level minus one, so level 3 (two stars) and above is elite.
        /// </summary>
        public static bool IsElite(int level) => level - 1 >= EliteStars;

        // The daily cap on these points: what one contract of the rank is
        // worth, and half again with a contract in hand.
        public static int DailyCap(int rank, bool hasOpenContract)
        {
            int basePoints = GuildRankProgressionRules.RankPointsForContract(rank);
            // Integer math rounds down: a base of 15 becomes 22.
            return hasOpenContract ? basePoints * 3 / 2 : basePoints;
        }

        // The value of one kill; 0 for prey below the rank's minimum tier or
        // from an unknown biome.
        public static int KillValue(int rank, string biome, int level, bool bandit, bool contractZone)
        {
            int tier = BiomeTier(biome);
            if (tier < 0 || tier < MinimumTier(rank)) return 0;
            // Example: Swamp is worth 3. At level 3 the star bonus doubles that to 6, a contract
            // zone makes 9, and being elite gives 27.
            float v = BiomeValue[tier] * (1f + StarBonus * Math.Max(0, level - 1));
            if (bandit) v *= BanditMultiplier;
            if (contractZone) v *= ContractZoneMultiplier;
            if (IsElite(level)) v *= EliteMultiplier;
            // Halves round up, so 1.5 pays 2, and any payable kill is worth at least 1.
            return Math.Max(1, (int)Math.Round((double)v, MidpointRounding.AwayFromZero));
        }

        // Records a kill and returns the points it added (maybe 0).
        public static int Apply(GuildKillLog log, long day, int rank, string prefab,
                                string biome, int level, bool bandit, bool contractZone, bool hasOpenContract)
        {
            // Harmless or missing prefabs return before Roll, so they are neither counted nor
            // start a new day.
            if (log == null || string.IsNullOrEmpty(prefab) || IsHarmless(prefab)) return 0;
            Roll(log, day);
            int soFar = log.KillsOf(prefab);
            // The kill is counted before its value is checked, so below-tier prey still advances
            // notices.
            log.Kills[prefab] = soFar + 1;

            int v = KillValue(rank, biome, level, bandit, contractZone);
            if (v <= 0) return 0;
            // Elites skip the per-prefab and daily-point caps and are not added to Points; only
            // the ten-per-day elite limit applies.
            if (IsElite(level))
            {
                if (log.Elites >= ElitesPerDay) return 0;
                log.Elites++;
                return v;
            }
            // soFar excludes this kill, so the first ten kills of a prefab each day can pay and
            // the eleventh cannot.
            if (soFar >= KillsPerPrefabPerDay) return 0;
            // Pays only what fits under the cap: with a cap of 22, 20 points banked and a kill
            // worth 6, it adds 2. The floor at 0 covers Points already above a lower cap.
            int add = Math.Max(0, Math.Min(v, DailyCap(rank, hasOpenContract) - log.Points));
            log.Points += add;
            return add;
        }

        public static void Roll(GuildKillLog log, long day)
        {
            // Expects a non-null log; any change of day, forward or back, wipes everything
            // including claims.
            if (log.Day == day) return;
            log.Day = day;
            log.Points = 0;
            log.Elites = 0;
            log.Kills.Clear();
            log.Claimed.Clear();
        }

        public static int NoticeCount(int rank) => Bound(rank) >= 3 ? 3 : 2;

        // The daily hunting notices, deterministic per player, day and rank.
        public static List<GuildHuntNotice> Notices(long playerId, long day, int rank)
        {
            int count = NoticeCount(rank);
            var list = new List<GuildHuntNotice>(count);
            int minTier = MinimumTier(rank);
            // Each notice is worth half a rank contract, and at least 1.
            int reward = Math.Max(1, GuildRankProgressionRules.RankPointsForContract(rank) / 2);
            // The seed combines player id, day and clamped rank, so the notices change daily and
            // differ between players and ranks.
            ulong h = Mix((ulong)(playerId ^ (day * unchecked((long)0x9E3779B97F4A7C15UL))) ^ (ulong)(Bound(rank) + 1));
            for (int i = 0; i < count; i++)
            {
                // Each notice rehashes with its position; the low bit picks the minimum tier or
                // the one above it.
                h = Mix(h + (ulong)(i + 1));
                int tier = Math.Min(Biomes.Length - 1, minTier + (int)(h % 2UL));
                var prey = NoticePrey[tier];
                // Higher bits pick the prey. If an earlier notice already has that prefab, the
                // pick shifts one place along the same row.
                string pick = prey[(int)((h >> 8) % (ulong)prey.Length)];
                bool dup = false;
                for (int j = 0; j < list.Count; j++) dup |= list[j].Prefab == pick;
                if (dup) pick = prey[(int)(((h >> 8) + 1UL) % (ulong)prey.Length)];
                list.Add(new GuildHuntNotice
                {
                    Index = i,
                    Prefab = pick,
                    Biome = Biomes[tier],
                    Count = 5 + Bound(rank) + (int)((h >> 16) % 3UL),
                    RewardPoints = reward
                });
            }
            return list;
        }

        // Pays every finished notice not yet claimed; returns the reputation gained.
        public static int ClaimCompleted(GuildKillLog log, IList<GuildHuntNotice> notices, List<GuildHuntNotice> completed)
        {
            int gained = 0;
            if (log == null || notices == null) return 0;
            for (int i = 0; i < notices.Count; i++)
            {
                GuildHuntNotice n = notices[i];
                // The index identifies a notice because the same player, day and rank always give
                // the same list. This method does not call Roll, so it uses the counts of the
                // log's last rolled day.
                if (log.Claimed.Contains(n.Index)) continue;
                if (log.KillsOf(n.Prefab) >= n.Count)
                {
                    log.Claimed.Add(n.Index);
                    gained += n.RewardPoints;
                    completed?.Add(n);
                }
            }
            return gained;
        }

        // "day;points;elites;prefab=count,prefab=count;claimed,notice,indexes"
        public static string Save(GuildKillLog log)
        {
            if (log == null) return string.Empty;
            var sb = new StringBuilder();
            sb.Append(log.Day.ToString(CultureInfo.InvariantCulture)).Append(';')
              .Append(log.Points.ToString(CultureInfo.InvariantCulture)).Append(';')
              .Append(log.Elites.ToString(CultureInfo.InvariantCulture)).Append(';');
            bool first = true;
            foreach (KeyValuePair<string, int> kv in log.Kills)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(kv.Key).Append('=').Append(kv.Value.ToString(CultureInfo.InvariantCulture));
            }
            // The separator is written even when there are no kills, so Load always gets back five
            // fields.
            sb.Append(';');
            for (int i = 0; i < log.Claimed.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(log.Claimed[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static GuildKillLog Load(string raw)
        {
            var log = new GuildKillLog();
            if (string.IsNullOrEmpty(raw)) return log;
            string[] parts = raw.Split(';');
            // A short or malformed header gives a fresh log with Day -1, which the next Apply
            // rolls; fields past the fifth are ignored.
            if (parts.Length < 5
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long day)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int pts)
                || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int elites))
                return log;
            log.Day = day;
            log.Points = Math.Max(0, pts);
            log.Elites = Math.Max(0, elites);
            if (parts[3].Length > 0)
                foreach (string pair in parts[3].Split(','))
                {
                    int eq = pair.IndexOf('=');
                    // eq > 0 rejects pairs without a name; pairs with an unreadable count are
                    // skipped, and negative counts become 0.
                    if (eq > 0 && int.TryParse(pair.Substring(eq + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                        log.Kills[pair.Substring(0, eq)] = Math.Max(0, n);
                }
            if (parts[4].Length > 0)
                foreach (string s in parts[4].Split(','))
                    if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx) && !log.Claimed.Contains(idx))
                        log.Claimed.Add(idx);
            return log;
        }

        private static ulong Mix(ulong z)
        {
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
