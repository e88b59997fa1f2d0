/*
 * Keeps, for each magic school, a short most-recent-first list of practice sources and amounts in
 * a string dictionary, encoded as "source|amount" entries joined by semicolons. Add reads the
 * current list with Read, merges or prepends, trims to MaximumEntries and writes it back, so both
 * methods share one format.
 */
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Magic.Definitions;
namespace PRIRONOR.Magic.Persistence {
/// <summary>Small magic-only operational log; not Foundation telemetry.</summary>
public static class MagicPracticeLog {
    private const string Prefix = "MT.Magic.v2.Log.";
    public const int MaximumEntries = 5;

    public sealed class Entry {
        public string Source = string.Empty;
        public float Amount;
    }

    public static List<Entry> Read(
        IDictionary<string, string> data, MagicSchool school) {
        List<Entry> entries = new List<Entry>();
        if (data == null || !data.TryGetValue(Prefix + school.ToString(), out string raw)
            || string.IsNullOrEmpty(raw) || raw.Length > 1024) return entries;
        string[] parts = raw.Split(';');
        for (int i = 0; i < parts.Length && entries.Count < MaximumEntries; i++) {
            int separator = parts[i].LastIndexOf('|');
            // Entries with no pipe, or with a source shorter than three characters, are skipped.
            if (separator <= 2) continue;
            if (float.TryParse(parts[i].Substring(separator + 1), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float amount) && !float.IsNaN(amount)
                && amount > 0f) entries.Add(new Entry {
                    Source = parts[i].Substring(0, separator), Amount = amount
                });
        }
        return entries;
    }

    public static void Add(IDictionary<string, string> data, MagicSchool school,
            string source, float amount) {
        if (data == null || string.IsNullOrEmpty(source)
            || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
        // Removing the separators keeps a source from splitting the encoding.
        source = source.Replace("|", string.Empty).Replace(";", string.Empty);
        if (source.Length > 64) source = source.Substring(0, 64);
        List<Entry> entries = Read(data, school);
        // Only the newest entry merges: adding 1.5 from Fire to "Fire|2;Ice|1" gives
        // "Fire|3.5;Ice|1", while a Fire add on top of "Ice|1;Fire|2" would prepend a second Fire
        // entry. Merged amounts cap at 1,000,000.
        if (entries.Count > 0 && entries[0].Source == source) {
            entries[0].Amount = System.Math.Min(1000000f, entries[0].Amount + amount);
        } else {
            entries.Insert(0, new Entry { Source = source, Amount = amount });
        }
        if (entries.Count > MaximumEntries) entries.RemoveRange(MaximumEntries,
            entries.Count - MaximumEntries);
        string[] encoded = new string[entries.Count];
        for (int i = 0; i < entries.Count; i++) {
            encoded[i] = entries[i].Source + "|" + entries[i].Amount.ToString(
                "0.##", CultureInfo.InvariantCulture);
        }
        data[Prefix + school.ToString()] = string.Join(";", encoded);
    }
}
}
