/*
 * Draws a sketch note: a cropped picture beside a title, label-value pairs and a note. Without
 * IJournalSketchContext, only the text parts are drawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalSketchExtensions
    {
        public static void DrawSketchNote(this IJournalContext context, string iconId,
            Rect crop, bool pictureRight, string title,
            IReadOnlyList<string> labels, IReadOnlyList<string> values, string note)
        {
            if (context is IJournalSketchContext sketch)
            {
                sketch.DrawSketchNote(iconId, crop, pictureRight, title, labels, values, note);
                return;
            }
            context.DrawSubtitle(title);
            // Pairs are drawn only up to the length of the shorter list, and none are drawn if
            // either list is null.
            var count = labels != null && values != null ? Mathf.Min(labels.Count, values.Count) : 0;
            for (var i = 0; i < count; i++) context.DrawStat(labels[i], values[i]);
            context.DrawParagraph(note);
        }
    }
}
