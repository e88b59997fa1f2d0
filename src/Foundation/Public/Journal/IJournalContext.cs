/*
 * Base journal drawing contract carrying the player id and basic widgets: title, subtitle,
 * paragraph, stat, requirement against a required amount, progress bar, spacing and a button that
 * returns a bool.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalContext
    {
        long PlayerId { get; }

        void DrawTitle(string text);
        void DrawSubtitle(string text);
        void DrawParagraph(string text);
        void DrawStat(string label, string value);
        void DrawRequirement(string label, float current,
            float required);
        void DrawProgress(string label, float fill01, string rightText);
        void DrawSpace(float pixels);
        bool DrawButton(string label, bool enabled);
    }
}
