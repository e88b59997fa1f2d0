/*
 * Keeps two string-encoded entries in a save dictionary: the body breakdown seen at the last rest,
 * and up to five note keys, newest first, joined with '|'. RecordRest picks a note by comparing
 * that snapshot with the current breakdown, then overwrites the snapshot and prepends any note
 * through Add. Read splits the list back out.
 */
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Touki.Progression
{
    internal static class ToukiBodyNotes
    {
        private const string LastSeenKey = "PRIRONOR.Touki.v2.Body.LastSeen";
        private const string NotesKey = "PRIRONOR.Touki.v2.Body.Notes";
        private const int MaxNotes = 5;
        private static readonly char[] Separator = { '|' };

        public const string Arms = "body_note_arms";
        public const string Legs = "body_note_legs";
        public const string Coordination = "body_note_coordination";
        public const string Work = "body_note_work";
        public const string Rest = "body_note_rest";
        public const string Awakened = "body_note_awakened";
        public const string ToukiGrew = "body_note_touki_grew";

        public static void RecordRest(IDictionary<string, string> data, ToukiBodyBreakdown body,
            float staminaGained)
        {
            if (data == null) return;
            string note = ToukiProgressionRules.PickBodyNote(ReadLastSeen(data), body, staminaGained);
            // The snapshot is written even when no note is chosen, so the next rest compares
            // against this one. Invariant culture keeps the decimal point parseable by
            // ReadLastSeen.
            data[LastSeenKey] = string.Join(";",
                F(body.Combat), F(body.Movement), F(body.Dexterity), F(body.Labor));
            if (note != null) Add(data, note);
        }

        public static void Add(IDictionary<string, string> data, string noteKey)
        {
            if (data == null || string.IsNullOrEmpty(noteKey)) return;
            // The new key goes first, then older keys in order, skipping duplicates, until there
            // are five: adding c to a|b|c|d|e gives c|a|b|d|e, and adding f gives f|a|b|c|d.
            var notes = new List<string>(MaxNotes + 1) { noteKey };
            string existing;
            if (data.TryGetValue(NotesKey, out existing) && !string.IsNullOrEmpty(existing))
            {
                foreach (var note in existing.Split(Separator, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    if (notes.Count < MaxNotes && !notes.Contains(note)) notes.Add(note);
                }
            }
            data[NotesKey] = string.Join("|", notes.ToArray());
        }

        public static string[] Read(IDictionary<string, string> data)
        {
            string value;
            if (data == null || !data.TryGetValue(NotesKey, out value) || string.IsNullOrEmpty(value))
                return System.Array.Empty<string>();
            return value.Split(Separator, System.StringSplitOptions.RemoveEmptyEntries);
        }

        private static ToukiBodyBreakdown? ReadLastSeen(IDictionary<string, string> data)
        {
            string value;
            if (!data.TryGetValue(LastSeenKey, out value) || string.IsNullOrEmpty(value)) return null;
            string[] parts = value.Split(';');
            // A malformed snapshot, with the wrong part count or an unparseable number, counts as
            // no snapshot rather than failing.
            if (parts.Length != 4) return null;
            float[] numbers = new float[4];
            for (int i = 0; i < 4; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    return null;
            }
            return new ToukiBodyBreakdown
            {
                Combat = numbers[0], Movement = numbers[1], Dexterity = numbers[2], Labor = numbers[3]
            };
        }

        private static string F(float value)
        {
            // Up to three decimals with trailing zeros dropped: 12.5 becomes "12.5" and 3.14159
            // becomes "3.142".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
