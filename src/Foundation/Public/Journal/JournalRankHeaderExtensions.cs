/*
 * Builds and draws segmented rank progress. FillSegments turns a rank position into a fill value
 * for each segment. DrawRankHeader passes those values to IJournalRankHeaderContext, or otherwise
 * reduces them to one stat and one progress bar. DrawProgressHeader draws an optional subtitle
 * first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalRankHeaderExtensions
    {
        /// <summary>
        /// Clears and refills the caller's list. Segments before reached get 1, the segment at
        /// reached gets nextFill01 clamped to 0..1, and the rest get 0. For example, count 4,
        /// reached 1 and fill 0.4 give 1, 0.4, 0, 0.
        /// </summary>
        public static void FillSegments(List<float> segments, int count, int reached, float nextFill01)
        {
            segments.Clear();
            for (var i = 0; i < count; i++)
                segments.Add(i < reached ? 1f
                    : i == reached ? (nextFill01 < 0f ? 0f : nextFill01 > 1f ? 1f : nextFill01) : 0f);
        }

        public static void DrawProgressHeader(this IJournalContext context, string label,
            string rankName, string counter, IReadOnlyList<float> segments)
        {
            if (!string.IsNullOrEmpty(label)) context.DrawSubtitle(label);
            DrawRankHeader(context, null, rankName, counter, segments);
        }

        public static void DrawRankHeader(this IJournalContext context, string iconId, string title,
            string counter, IReadOnlyList<float> segments)
        {
            if (context is IJournalRankHeaderContext rank_)
            {
                rank_.DrawRankHeader(iconId, title, counter, segments);
                return;
            }
            // Uses the icon overload of DrawStat, which drops the icon on plain contexts.
            context.DrawStat(iconId, title, counter);
            var fill = 0f;
            // The bar shows the fill of the first segment that is not yet full, or 1 when the last
            // segment is full. So 1, 0.4, 0, 0 shows 0.4, 1, 1, 0, 0 shows 0, and 1, 1, 1, 1 shows
            // 1.
            for (var i = 0; i < segments.Count; i++) if (segments[i] < 1f) { fill = segments[i]; break; }
            context.DrawProgress(string.Empty,
                segments.Count > 0 && segments[segments.Count - 1] >= 1f ? 1f : fill, string.Empty);
        }
    }
}
