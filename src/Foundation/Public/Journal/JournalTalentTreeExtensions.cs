/*
 * Talent-tree and segment-label helpers that act only on contexts implementing the matching
 * interface. The two-list DrawSegmentLabels falls back to the labels-only form, which draws
 * nothing on plain contexts. DrawLabeledProgressHeader draws a progress header and then its
 * segment labels.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalTalentTreeExtensions
    {
        public static void DrawTalentTree(this IJournalContext context, string treeId)
        {
            // There is no fallback, so a plain context draws no tree.
            if (context is IJournalTalentTreeContext trees) trees.DrawTalentTree(treeId);
        }

        public static void DrawSegmentLabels(this IJournalContext context,
            IReadOnlyList<string> labels)
        {
            if (context is IJournalSegmentLabelsContext segments) segments.DrawSegmentLabels(labels);
        }

        public static void DrawSegmentLabels(this IJournalContext context, IReadOnlyList<string> labels,
            IReadOnlyList<string> iconIds)
        {
            if (context is IJournalSegmentIconsContext segments) segments.DrawSegmentLabels(labels, iconIds);
            else context.DrawSegmentLabels(labels);
        }

        public static void DrawLabeledProgressHeader(this IJournalContext context,
            string label, string rankName, string counter,
            IReadOnlyList<float> segments, IReadOnlyList<string> labels)
        {
            context.DrawProgressHeader(label, rankName, counter, segments);
            // Calls the labels-only overload, so this header never passes icons.
            DrawSegmentLabels(context, labels);
        }
    }
}
