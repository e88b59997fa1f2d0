/*
 * A mastery badge holds an icon, a name, a rank, a progress text and two progress values.
 * DrawMasteryBadges gives the whole list to IJournalMasteryContext, or otherwise writes one
 * name-and-rank stat per badge.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalMasteryBadge
    {
        public readonly string IconId;
        public readonly string Name;
        public readonly string Rank;
        public readonly string ProgressText;
        public readonly float Progress;
        public readonly float OverallProgress;

        /// <summary>
        /// The short form uses the same value for both the progress and the overall progress.
        /// </summary>
        public JournalMasteryBadge(string iconId, string name, string rank, string progressText, float progress)
            : this(iconId, name, rank, progressText, progress, progress) { }

        public JournalMasteryBadge(string iconId, string name, string rank, string progressText,
            float progress, float overallProgress)
        {
            // Strings are stored as passed, null included, while the other journal records here
            // replace null with empty strings.
            IconId = iconId;
            Name = name;
            Rank = rank;
            ProgressText = progressText;
            Progress = progress;
            OverallProgress = overallProgress;
        }
    }

    public static class JournalMasteryExtensions
    {
        public static void DrawMasteryBadges(this IJournalContext context,
            IReadOnlyList<JournalMasteryBadge> badges)
        {
            if (context is IJournalMasteryContext mastery) mastery.DrawMasteryBadges(badges);
            else
            {
                // The fallback shows no icons and no progress values.
                for (var i = 0; i < badges.Count; i++)
                    context.DrawStat(badges[i].Name, badges[i].Rank);
            }
        }
    }
}
