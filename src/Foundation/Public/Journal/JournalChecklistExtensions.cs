/*
 * Draws checklist, perk and log rows. Each method passes the row to IJournalChecklistContext when
 * the context implements it, and otherwise builds it from the basic stat and paragraph calls. A
 * null context draws nothing.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalChecklistExtensions
    {
        public static void DrawChecklist(this IJournalContext context, string title, string tag,
            IReadOnlyList<JournalCheck> rows, string hint = null)
        {
            if (context == null) return;
            if (context is IJournalChecklistContext checklist)
            {
                checklist.DrawChecklist(title, tag, rows, hint);
                return;
            }
            // The fallback title joins the tag with a middle dot, so title "Hunt" and tag "3/5"
            // give "Hunt · 3/5".
            context.DrawSubtitle(string.IsNullOrEmpty(tag) ? title : title + " · " + tag);
            // A null row list draws only the title and the hint. Done rows get a check-mark prefix
            // and the other rows get a dot.
            for (var i = 0; rows != null && i < rows.Count; i++)
                context.DrawStat((rows[i].Done ? "✓ " : "· ") + rows[i].Label, rows[i].Value);
            if (!string.IsNullOrEmpty(hint)) context.DrawParagraph(hint);
        }

        public static void DrawPerkRow(this IJournalContext context, string iconId,
            string title, string text, bool locked)
        {
            if (context == null) return;
            if (context is IJournalChecklistContext checklist)
                checklist.DrawPerkRow(iconId, title, text, locked);
            else
                context.DrawParagraph(iconId, title + ": " + text);
        }

        public static void DrawLogRow(this IJournalContext context, string text, string value)
        {
            if (context == null) return;
            if (context is IJournalChecklistContext checklist) checklist.DrawLogRow(text, value);
            else context.DrawStat(text, value);
        }
    }
}
