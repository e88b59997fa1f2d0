/*
 * Draws a callout through IJournalCalloutContext when the context implements it, or else a
 * subtitle and a paragraph; a null context draws nothing.
 */
using UnityEngine;

namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalCalloutExtensions
    {
        public static void DrawCallout(this IJournalContext context, string iconId, string tag,
            string title, string text)
        {
            if (context == null) return;
            if (context is IJournalCalloutContext callout)
                callout.DrawCallout(iconId, tag, title, text);
            else
            {
                // The fallback drops the icon and the tag.
                context.DrawSubtitle(title);
                context.DrawParagraph(text);
            }
        }
    }
}
