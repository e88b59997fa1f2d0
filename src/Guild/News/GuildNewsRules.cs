/*
 * Holds the storage format and the deterministic rules behind guild news. Real entries are stored
 * as "type|day|argA|argB" records joined by ";". CleanArgument strips those separators from every
 * field, so the format stays parseable. Append parses the stored string, puts the new entry first,
 * drops expired entries, caps the list and serializes it again. Simulated events are never stored:
 * Hash turns world, day, index and a salt into each field, so identical inputs always reproduce
 * the same events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Guild.News
{
    public static class GuildNewsRules
    {
        public struct NewsEntry
        {
            public string Type;
            public long Day;
            public string ArgA;
            public string ArgB;

            public NewsEntry(string type, long day, string argA, string argB)
            {
                Type = type ?? string.Empty;
                Day = day;
                ArgA = argA ?? string.Empty;
                ArgB = argB ?? string.Empty;
            }
        }

        /// <summary>
        /// Type indexes LocationTags, Variant selects the text key, and Seed drives the location
        /// choice and adventurer name.
        /// </summary>
        public struct SimulatedNewsEvent
        {
            public int Type;
            public int Variant;
            public int Seed;
            public long Day;
        }

        public const int ExpirationDays = 7;
        /// <summary>
        /// Caps both the stored entry list and the displayed list.
        /// </summary>
        public const int MaxNewsTotal = 24;
        public const int Variants = 2;
        public const int MaximumArgumentLength = 40;

        // Location tags per simulated event type. The index is the simulated event type id.
        public static readonly string[][] LocationTags = new[]
        {
            new[] { "GoblinCamp" },
            new[] { "TrollCave" },
            new[] { "Crypt" },
            new[] { "GoblinCamp", "TrollCave", "Crypt" },
            new[] { "SunkenCrypt", "Crypt" },
            new string[0]
        };
        /// <summary>
        /// The modulus for simulated event types. Adding or removing a row reshuffles the types of
        /// all simulated events in existing worlds and needs matching text keys.
        /// </summary>
        public static int EventTypesCount { get { return LocationTags.Length; } }

        // Real world event types accepted by the codec.
        public static readonly string[] RealTypes = { "jefe", "rango", "circulo" };

        public static bool IsRealType(string type)
        {
            if (string.IsNullOrEmpty(type)) return false;
            for (int i = 0; i < RealTypes.Length; i++)
                if (string.Equals(RealTypes[i], type, StringComparison.Ordinal)) return true;
            return false;
        }

        // News codec: entries "type|day|argA|argB" separated by ";".

        public static string CleanArgument(string value)
        {
            // Drops '|', ';', '<', '>' and control characters, and stops once 40 characters are
            // kept. For example, "a|b<c>" becomes "abc". The cap counts kept characters, not
            // characters read.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder(Math.Min(value.Length, MaximumArgumentLength));
            for (int i = 0; i < value.Length && sb.Length < MaximumArgumentLength; i++)
            {
                char c = value[i];
                if (c == '|' || c == ';' || c == '<' || c == '>' || char.IsControl(c)) continue;
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static string EncodeRequest(string type, string argA, string argB)
        {
            return CleanArgument(type) + "|" + CleanArgument(argA) + "|" + CleanArgument(argB);
        }

        /// <summary>
        /// Exactly three fields are required. Because EncodeRequest strips '|', any extra separator
        /// means the data did not come from it. The arguments are cleaned again on arrival.
        /// </summary>
        public static bool TryDecodeRequest(string data, out string type, out string argA, out string argB)
        {
            type = string.Empty; argA = string.Empty; argB = string.Empty;
            if (string.IsNullOrEmpty(data)) return false;
            string[] parts = data.Split('|');
            if (parts.Length != 3 || !IsRealType(parts[0])) return false;
            type = parts[0]; argA = CleanArgument(parts[1]); argB = CleanArgument(parts[2]);
            return true;
        }

        /// <summary>
        /// Always clears the destination first. Malformed entries, unknown types and negative days
        /// are skipped silently, and reading stops after 24 valid entries.
        /// </summary>
        public static void Parse(string data, List<NewsEntry> destination)
        {
            if (destination == null) return;
            destination.Clear();
            if (string.IsNullOrEmpty(data)) return;

            string[] entries = data.Split(';');
            for (int i = 0; i < entries.Length && destination.Count < MaxNewsTotal; i++)
            {
                string[] fields = entries[i].Split('|');
                long day;
                if (fields.Length == 4 && IsRealType(fields[0]) &&
                    long.TryParse(fields[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out day) && day >= 0L)
                {
                    destination.Add(new NewsEntry(fields[0], day,
                        CleanArgument(fields[2]), CleanArgument(fields[3])));
                }
            }
        }

        /// <summary>
        /// Writes at most 24 entries and re-cleans both arguments. Type is written unchanged, so it
        /// must already be a real type.
        /// </summary>
        public static string Serialize(List<NewsEntry> entries)
        {
            if (entries == null || entries.Count == 0) return string.Empty;
            var sb = new StringBuilder(entries.Count * 32);
            for (int i = 0; i < entries.Count && i < MaxNewsTotal; i++)
            {
                if (i > 0) sb.Append(';');
                var entry = entries[i];
                sb.Append(entry.Type).Append('|')
                    .Append(entry.Day.ToString(CultureInfo.InvariantCulture)).Append('|')
                    .Append(CleanArgument(entry.ArgA)).Append('|')
                    .Append(CleanArgument(entry.ArgB));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns null for an unknown type or a missing buffer, and otherwise returns the new
        /// stored string. The new entry goes to index 0, so storage stays newest first and trimming
        /// drops from the end. With 24 fresh entries stored, the list grows to 25 and the oldest is
        /// removed.
        /// </summary>
        public static string Append(string stored, string type, string argA, string argB,
            long today, List<NewsEntry> buffer)
        {
            if (!IsRealType(type) || buffer == null) return null;
            Parse(stored, buffer);
            buffer.Insert(0, new NewsEntry(type, Math.Max(0L, today),
                CleanArgument(argA), CleanArgument(argB)));
            CleanExpiredEntries(buffer, today);
            if (buffer.Count > MaxNewsTotal)
                buffer.RemoveRange(MaxNewsTotal, buffer.Count - MaxNewsTotal);
            return Serialize(buffer);
        }

        public static int ResolveLocationIndex(int seed, int availableCount)
        {
            if (availableCount <= 0) return -1;
            // The unsigned cast keeps the index non-negative for negative seeds. Returns -1 when
            // there are no candidates.
            return (int)((uint)seed % (uint)availableCount);
        }

        /// <summary>
        /// Combines the four inputs by multiplication and XOR, then applies two shift-XOR mixing
        /// steps. Arithmetic wraps inside unchecked. Each salt gives an independent value for the
        /// same world, day and index.
        /// </summary>
        public static uint Hash(int world, long day, int i, uint salt)
        {
            unchecked
            {
                int h = world * (int)0x9E3779B1 ^ (int)(uint)day * (int)0x85EBCA77 ^ i * (int)0xC2B2AE3D ^ (int)salt * 0x27D4EB2F;
                h = (h ^ (int)((uint)h >> 15)) * unchecked((int)0x85EBCA77);
                return (uint)(h ^ (int)((uint)h >> 13));
            }
        }

        public static int DailySimulatedCount(int world, long day)
        {
            // No simulated events before day 1. Otherwise there are one or two per day.
            return day < 1L ? 0 : 1 + (int)(Hash(world, day, 0, 1u) % 2u);
        }

        public static SimulatedNewsEvent GenerateSimulated(int world, long day, int i)
        {
            return new SimulatedNewsEvent
            {
                Type = (int)(Hash(world, day, i, 2u) % (uint)EventTypesCount),
                Variant = (int)(Hash(world, day, i, 3u) % Variants),
                Seed = (int)Hash(world, day, i, 4u),
                Day = day
            };
        }

        public static bool IsExpired(long newsDay, long currentDay)
        {
            // With currentDay 10, days 3 and earlier are expired, days 4 through 11 are kept, and
            // days 12 and later are expired. So an entry lasts seven days counting today, and
            // tomorrow's date is tolerated.
            return newsDay <= currentDay - ExpirationDays || newsDay > currentDay + 1L;
        }

        public static void CleanExpiredEntries(List<NewsEntry> entries, long currentDay)
        {
            if (entries == null) return;
            entries.RemoveAll(e => IsExpired(e.Day, currentDay));
        }

        /// <summary>
        /// Walks from today back to max(1, today − 6), newest first. Day 3 gives days 3, 2 and 1.
        /// The window matches IsExpired, so no generated event is already expired. At most 14
        /// events are produced.
        /// </summary>
        public static void GenerateSimulatedWindow(int world, long currentDay, List<SimulatedNewsEvent> destination)
        {
            if (destination == null) return;
            destination.Clear();
            if (currentDay < 1L) return;

            long firstDay = Math.Max(1L, currentDay - ExpirationDays + 1L);
            for (long day = currentDay; day >= firstDay; day--)
            {
                int count = DailySimulatedCount(world, day);
                for (int i = 0; i < count; i++)
                    destination.Add(GenerateSimulated(world, day, i));
            }
        }

        public static string FormatSimulatedKey(int type, int variant)
        {
            // Type 3 with variant 1 gives "guild_sim_3_1".
            return "guild_sim_" + type.ToString(CultureInfo.InvariantCulture) + "_" + variant.ToString(CultureInfo.InvariantCulture);
        }
    }
}
