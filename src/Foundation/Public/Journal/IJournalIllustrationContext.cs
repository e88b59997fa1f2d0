/*
 * Illustration drawing contract with an icon, a caption and a height-to-width ratio.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalIllustrationContext
    {
        void DrawIllustration(string iconId, string caption,
            float heightToWidth);
    }
}
