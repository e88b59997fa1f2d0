/*
 * Keeps a newest-first list of at most twelve guild history entries. It converts the list to and
 * from a string of ';'-separated rows, each "day|kind|halfPoints|detail". Parse silently drops
 * malformed rows. Serialize strips both separators from details through Clean, so its output
 * parses back. Add merges a repeat of the newest entry into that entry's point total instead of
 * inserting a new row, except for Exam and Promotion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Guild.Missions
{
    public sealed class GuildHistoryEntry { public long Day; public GuildHistoryKind Kind; public int HalfPoints; public string Detail = string.Empty; }

    public static class GuildHistoryRules
    {
        public const string SaveKey = "PRIRONOR.Guild.History.v1";
        public const int MaximumEntries = 12;
        public static List<GuildHistoryEntry> Parse(string text)
        {
            var list = new List<GuildHistoryEntry>();
            // Text over 4096 characters yields an empty list rather than a partial one.
            if (string.IsNullOrEmpty(text) || text.Length > 4096) return list;
            string[] rows = text.Split(';');
            for (int i = 0; i < rows.Length && list.Count < MaximumEntries; i++)
            {
                string[] f = rows[i].Split('|'); long day; int kind, half;
                // A row needs four fields, a kind from 0 to 9, non-negative half points and a
                // detail of at most 64 characters; any other row is skipped.
                if (f.Length == 4 && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out day)
                    && int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out kind) && kind >= 0 && kind <= 9
                    && int.TryParse(f[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out half) && half >= 0 && f[3].Length <= 64)
                    list.Add(new GuildHistoryEntry { Day = day, Kind = (GuildHistoryKind)kind, HalfPoints = half, Detail = f[3] });
            }
            return list;
        }
        public static string Serialize(IList<GuildHistoryEntry> list)
        {
            if (list == null || list.Count == 0) return string.Empty;
            var parts = new List<string>(list.Count);
            for (int i = 0; i < list.Count && i < MaximumEntries; i++)
            {
                GuildHistoryEntry e = list[i];
                parts.Add(e.Day.ToString(CultureInfo.InvariantCulture) + "|" + ((int)e.Kind).ToString(CultureInfo.InvariantCulture) + "|" + e.HalfPoints.ToString(CultureInfo.InvariantCulture) + "|" + Clean(e.Detail));
            }
            return string.Join(";", parts.ToArray());
        }
        public static void Add(List<GuildHistoryEntry> list, long day, GuildHistoryKind kind, int halfPoints, string detail)
        {
            // Entries with zero or negative points are dropped unless the kind is Exam or
            // Promotion, which are recorded even without points.
            if (list == null || (halfPoints <= 0 && kind != GuildHistoryKind.Exam && kind != GuildHistoryKind.Promotion)) return;
            detail = Clean(detail);
            // Only the newest entry is checked. Two adds of 3 and 4 with the same day, kind and
            // cleaned detail leave one entry of 7, and the sum is held at int.MaxValue.
            if (kind != GuildHistoryKind.Exam && kind != GuildHistoryKind.Promotion && list.Count > 0 && list[0].Day == day && list[0].Kind == kind && list[0].Detail == detail)
                list[0].HalfPoints = (int)Math.Min(int.MaxValue, (long)list[0].HalfPoints + halfPoints);
            else
            {
                list.Insert(0, new GuildHistoryEntry { Day = day, Kind = kind, HalfPoints = Math.Max(0, halfPoints), Detail = detail });
                // Inserting at the front and trimming the tail drops the oldest entries beyond
                // twelve.
                if (list.Count > MaximumEntries) list.RemoveRange(MaximumEntries, list.Count - MaximumEntries);
            }
        }
        private static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            s = s.Replace("|", string.Empty).Replace(";", string.Empty);
            // Truncating to 64 characters keeps serialized details within the limit Parse accepts.
            return s.Length <= 64 ? s : s.Substring(0, 64);
        }
    }
}
