/*
 * Pure rules for sending scout companies to known world locations. They decide which destinations
 * can be chosen on a given day, what each trip costs, how long it takes, how likely it is to
 * succeed, and how an order is stored as text. Company values index fixed tables of price, odds,
 * refund, speed and minimum rank, so a company value must be 0, 1 or 2. Daily choices come from a
 * hash of world, board, day and a salt, so the same inputs always give the same offers and
 * outcomes.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    using World = PRIRONOR.Foundation.Public.World;
    public static class GuildScoutRules
    {
        public const string Prefix = "SCT1";
        public const int RestDays = 2;
        public const int DailyCompaniesMaximum = 3;

        /// <summary>
        /// Each entry gives an id, a location prefab, a biome, a danger level and whether it is a
        /// boss site. Find returns the first entry with a given id, and Read splits on colons, so
        /// an id holding a colon cannot be read back.
        /// </summary>
        public static readonly GuildScoutDestination[] Destinations =
        {
            new GuildScoutDestination("eikthyr", "Eikthyrnir", "Meadows", 1, true),
            new GuildScoutDestination("elder", "GDKing", "BlackForest", 2, true),
            new GuildScoutDestination("crypt", "Crypt2", "BlackForest", 2, false),
            new GuildScoutDestination("troll", "TrollCave02", "BlackForest", 2, false),
            new GuildScoutDestination("bonemass", "Bonemass", "Swamp", 3, true),
            new GuildScoutDestination("sunken", "SunkenCrypt4", "Swamp", 3, false),
            new GuildScoutDestination("moder", "Dragonqueen", "Mountain", 4, true),
            new GuildScoutDestination("frost", "MountainCave02", "Mountain", 4, false),
            new GuildScoutDestination("yagluth", "GoblinKing", "Plains", 5, true),
            new GuildScoutDestination("fuling", "GoblinCamp2", "Plains", 5, false),
            new GuildScoutDestination("queen", "Mistlands_DvergrBossEntrance1", "Mistlands", 6, true),
            new GuildScoutDestination("fader", "FaderLocation", "AshLands", 7, true)
        };

        /// <summary>
        /// Per-company tables, indexed by company value 0 to 2.
        /// </summary>
        private static readonly float[] Price = { 1.0f, 2.0f, 3.5f };
        private static readonly int[] SuccessBase = { 55, 70, 85 };
        private static readonly int[] PartialBase = { 25, 20, 12 };
        private static readonly int[] Refund = { 0, 25, 50 };
        private static readonly float[] Speed = { 1.0f, 1.0f, 0.75f };
        private static readonly int[] MinimumRank = { 0, 2, 4 };

        public static GuildScoutDestination Find(string id)
        {
            for (int i = 0; i < Destinations.Length; i++) if (Destinations[i].Id == id) return Destinations[i];
            return null;
        }

        /// <summary>
        /// A destination is known up to two danger levels above world progress, so progress 3 knows
        /// danger 5 and below.
        /// </summary>
        public static bool IsKnown(GuildScoutDestination d, int worldProgress) { return d != null && d.Danger <= worldProgress + 2; }
        public static bool CompanyAllowed(GuildScoutCompany c, int guildRank) { return guildRank >= MinimumRank[(int)c]; }
        public static int CompanyMinimumRank(GuildScoutCompany c) { return MinimumRank[(int)c]; }
        public static bool IsSnowedIn(GuildScoutDestination d, World.WorldSeason season) { return d != null && season == World.WorldSeason.Winter && d.Biome == "Mountain"; }
        public static bool IsFlooded(GuildScoutDestination d, World.WorldSeason season) { return d != null && season == World.WorldSeason.Spring && d.Biome == "Swamp"; }

        /// <summary>
        /// Holds when the roll is 25 or above, which is 75 of the 100 possible roll values.
        /// </summary>
        public static bool ScoutsInCamp(string worldId, string boardId, long day) { return Roll(Seed(worldId, boardId, day, "camp")) >= 25; }

        /// <summary>
        /// Checks in order: unknown, snowed in, all scouts away. It then ranks the day's known,
        /// open destinations by seed and offers only the lowest few.
        /// </summary>
        public static GuildScoutBlock Availability(GuildScoutDestination d, string worldId, string boardId, long day, int worldProgress)
        {
            if (!IsKnown(d, worldProgress)) return GuildScoutBlock.Unknown;
            World.WorldSeason season = World.WorldCalendarRules.GetDate(day, 20).Season;
            if (IsSnowedIn(d, season)) return GuildScoutBlock.SnowedIn;
            if (!ScoutsInCamp(worldId, boardId, day)) return GuildScoutBlock.AllAway;
            int total = 0, better = 0, mine = Seed(worldId, boardId, day, d.Id);
            for (int i = 0; i < Destinations.Length; i++)
            {
                GuildScoutDestination other = Destinations[i];
                if (!IsKnown(other, worldProgress) || IsSnowedIn(other, season)) continue;
                total++;
                int seed = Seed(worldId, boardId, day, other.Id);
                // Counts destinations ranked ahead of this one: a lower seed, or an equal seed
                // with an ordinally smaller id. The destination itself never counts.
                if (seed < mine || (seed == mine && string.CompareOrdinal(other.Id, d.Id) < 0)) better++;
            }
            // Offers half the open destinations rounded up, at least 1 and at most 3. With 7 open,
            // (7 + 1) / 2 is 4, capped to 3, so a destination with 3 ahead of it is not offered
            // today.
            int limit = Math.Min(3, Math.Max(1, (total + 1) / 2));
            return better >= limit ? GuildScoutBlock.NotToday : GuildScoutBlock.None;
        }

        /// <summary>
        /// Boss sites cost 150 per danger and others 90, times the company price, rounded to tens.
        /// A boss at danger 3 with company 1 gives 150 * 3 * 2.0 / 10 = 90, so 900.
        /// </summary>
        public static int Cost(GuildScoutDestination d, GuildScoutCompany c) { return (int)Math.Round((d.Boss ? 150 : 90) * d.Danger * Price[(int)c] / 10.0) * 10; }
        public static float Days(GuildScoutDestination d, GuildScoutCompany c, World.WorldSeason season)
        {
            // Danger 3 with company 2 gives (1 + 1) * 0.75 = 1.5 days, or 2.1 in winter; a flood
            // multiplies again by 1.5.
            float value = (1.0f + d.Danger / 3.0f) * Speed[(int)c];
            if (season == World.WorldSeason.Winter) value *= 1.4f;
            else if (season == World.WorldSeason.Summer) value *= 0.85f;
            if (IsFlooded(d, season)) value *= 1.5f;
            return value;
        }
        /// <summary>
        /// Integer percent with truncation: a cost of 900 with company 2 refunds 450, and company 0
        /// refunds nothing.
        /// </summary>
        public static int RefundOnFailure(int cost, GuildScoutCompany c) { return cost * Refund[(int)c] / 100; }
        public static int SeasonModifier(GuildScoutDestination d, World.WorldSeason season)
        {
            int value = season == World.WorldSeason.Winter ? -10 : season == World.WorldSeason.Summer ? 5 : 0;
            if (IsFlooded(d, season)) value -= 10;
            return value;
        }
        public static int RiskTier(int chance)
        {
            if (chance >= 75) return 0;
            if (chance >= 55) return 1;
            return chance >= 35 ? 2 : 3;
        }
        /// <summary>
        /// Company base, less 4 per danger level above 1, plus the season modifier, kept within 10
        /// to 95. Company 1 at danger 4 in winter gives 70 - 12 - 10 = 48.
        /// </summary>
        public static int SuccessChance(GuildScoutDestination d, GuildScoutCompany c, World.WorldSeason season) { return Math.Max(10, Math.Min(95, SuccessBase[(int)c] - 4 * (d.Danger - 1) + SeasonModifier(d, season))); }
        public static int PartialChance(GuildScoutCompany c) { return PartialBase[(int)c]; }
        public static GuildScoutResult Decide(GuildScoutDestination d, GuildScoutCompany c, World.WorldSeason season, int seed)
        {
            int roll = Roll(seed), success = SuccessChance(d, c, season);
            if (roll < success) return GuildScoutResult.Success;
            // Rolls below the success chance succeed, the next PartialChance values are partial
            // and the rest fail. With a chance of 48 and company 1, rolls 48 to 67 are partial and
            // 68 up fail.
            return roll >= success + PartialChance(c) ? GuildScoutResult.Failure : GuildScoutResult.Partial;
        }
        /// <summary>
        /// A company back on day 10 rests on day 11 and is free on day 12; a negative day on either
        /// side means not resting.
        /// </summary>
        public static bool Resting(long lastReturnDay, long today) { return lastReturnDay >= 0 && today >= 0 && today - lastReturnDay < RestDays; }
        public static int ChooseUnknown(System.Collections.Generic.IList<float> distances, System.Collections.Generic.IList<bool> known)
        {
            if (distances == null || known == null || distances.Count != known.Count) return -1;
            int index = -1;
            float best = float.MaxValue;
            for (int i = 0; i < distances.Count; i++)
            {
                // Skips known entries and NaN, negative or not-closer distances, so ties keep the
                // first index; returns -1 when none qualify.
                if (known[i] || float.IsNaN(distances[i]) || distances[i] < 0.0f || distances[i] >= best) continue;
                best = distances[i];
                index = i;
            }
            return index;
        }
        public static bool ValidCoordinate(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 50000.0f; }

        public static string Write(GuildScoutOrder o)
        {
            if (o == null) return string.Empty;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Layout is prefix, destination, company, result, return time and cost, plus X and Z
            // when a place is set. The "R" format keeps the numbers round-trippable.
            string text = Prefix + ":" + o.Destination + ":" + ((int)o.Company).ToString(inv) + ":" + ((int)o.Result).ToString(inv) + ":" + o.ReturnTime.ToString("R", inv) + ":" + o.Cost.ToString(inv);
            return o.HasPlace ? text + ":" + o.X.ToString("R", inv) + ":" + o.Z.ToString("R", inv) : text;
        }

        public static GuildScoutOrder Read(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            string[] p = s.Split(':');
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            int company, result, cost;
            double time;
            // Accepts only 6 or 8 fields with the right prefix, a listed destination, company and
            // result from 0 to 2, a finite time and a non-negative cost. Anything else reads as no
            // order.
            if ((p.Length != 6 && p.Length != 8) || p[0] != Prefix || Find(p[1]) == null || !int.TryParse(p[2], System.Globalization.NumberStyles.Integer, inv, out company) || company < 0 || company > 2 || !int.TryParse(p[3], System.Globalization.NumberStyles.Integer, inv, out result) || result < 0 || result > 2 || !double.TryParse(p[4], System.Globalization.NumberStyles.Float, inv, out time) || double.IsNaN(time) || double.IsInfinity(time) || !int.TryParse(p[5], System.Globalization.NumberStyles.Integer, inv, out cost) || cost < 0) return null;
            var order = new GuildScoutOrder { Destination = p[1], Company = (GuildScoutCompany)company, Result = (GuildScoutResult)result, ReturnTime = time, Cost = cost };
            if (p.Length == 8)
            {
                // Each coordinate must parse and lie within 50000 of the origin, or the whole
                // order is rejected.
                if (!float.TryParse(p[6], System.Globalization.NumberStyles.Float, inv, out order.X) || !float.TryParse(p[7], System.Globalization.NumberStyles.Float, inv, out order.Z) || !ValidCoordinate(order.X) || !ValidCoordinate(order.Z)) return null;
                order.HasPlace = true;
            }
            return order;
        }

        /// <summary>
        /// Hashes the world, board and salt strings in turn, then mixes in the day by
        /// multiplication, with arithmetic wrapping on overflow. A null string adds only the
        /// closing step of Mix.
        /// </summary>
        public static int Seed(string worldId, string boardId, long day, string salt) { return Mix(Mix(Mix(unchecked((int)2166136261), worldId), boardId), salt) ^ unchecked((int)(day * 2654435761L)); }
        private static int Mix(int h, string s) { if (s != null) for (int i = 0; i < s.Length; i++) h = unchecked((h ^ s[i]) * 16777619); return unchecked((h ^ 124) * 16777619); }
        /// <summary>
        /// Scrambles the seed and takes the unsigned remainder, giving a roll from 0 to 99.
        /// </summary>
        private static int Roll(int seed) { return (int)((uint)unchecked(seed * -1640531535 ^ ((uint)(seed * -1640531535) >> 15)) % 100u); }
    }
}
