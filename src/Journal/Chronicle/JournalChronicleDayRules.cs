/*
 * Groups chronicle entries by the world day they belong to and returns the days newest first, with
 * each day's entries kept in their input order. Null entries are skipped, and a null list gives an
 * empty result. For example, entries on days 3, 1 and 3 become day 3 with two entries, then day 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PRIRONOR.Foundation.Public.Journal;

namespace PRIRONOR.Journal.Chronicle;

/// <summary>
/// A single world day and its entries. The list is wrapped by AsReadOnly rather than copied, so
/// later changes to that list show through Entries.
/// </summary>
internal sealed class JournalChronicleDay
{
    internal JournalChronicleDay(
        long day,
        System.Collections.Generic.List<PRIRONOR.Foundation.Public.Journal.JournalChronicleEntry> entries)
    {
        WorldDay = day;
        Entries = entries.AsReadOnly();
    }

    internal long WorldDay { get; }
    internal IReadOnlyList<JournalChronicleEntry> Entries { get; }
}

internal static class JournalChronicleDayRules
{
    internal static List<JournalChronicleDay> Group(
        IReadOnlyList<JournalChronicleEntry> entries)
    {
        // The sorted dictionary keeps day keys ascending, so one Reverse at the end is enough to
        // put the newest day first.
        SortedDictionary<long, List<JournalChronicleEntry>> grouped =
            new SortedDictionary<long, List<JournalChronicleEntry>>();
        if (entries != null)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                JournalChronicleEntry entry = entries[i];
                if (entry is null)
                {
                    continue;
                }
                // The first entry seen for a day creates its bucket, and later entries on the same
                // day are appended behind it.
                if (!grouped.TryGetValue(entry.WorldDay, out List<JournalChronicleEntry> day))
                {
                    day = new List<JournalChronicleEntry>();
                    grouped.Add(entry.WorldDay, day);
                }
                day.Add(entry);
            }
        }

        List<JournalChronicleDay> result =
            new List<JournalChronicleDay>(grouped.Count);
        foreach (KeyValuePair<long, List<JournalChronicleEntry>> day in grouped)
        {
            result.Add(new JournalChronicleDay(day.Key, day.Value));
        }
        // Newest day first.
        result.Reverse();
        return result;
    }
}
