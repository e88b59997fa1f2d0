/*
 * Draws an illustration with its caption when the context supports it; otherwise only the caption
 * appears, as a paragraph.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalIllustrationExtensions
    {
        public static void DrawIllustration(this IJournalContext context, string iconId,
            string caption, float heightToWidth = 0.7f)
        {
            if (context is IJournalIllustrationContext illustration)
                illustration.DrawIllustration(iconId, caption, heightToWidth);
            else context.DrawParagraph(caption);
        }
    }
}
