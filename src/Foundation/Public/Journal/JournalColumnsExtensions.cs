/*
 * Two-column layout helpers. Begin, Next and End act only on an IJournalColumnsContext and do
 * nothing on other contexts, so the content between them stacks in one column. DrawButtonPair
 * draws two buttons side by side in a columns context, or as two stacked buttons otherwise.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public static class JournalColumnsExtensions
    {
        public static void BeginTwoColumns(this IJournalContext context)
        {
            if (context is IJournalColumnsContext columns) columns.BeginTwoColumns();
        }

        public static void NextColumn(this IJournalContext context)
        {
            if (context is IJournalColumnsContext columns) columns.NextColumn();
        }

        public static void EndTwoColumns(this IJournalContext context)
        {
            if (context is IJournalColumnsContext columns) columns.EndTwoColumns();
        }

        public static void DrawButtonPair(this IJournalContext context, string leftLabel,
            bool leftEnabled, string rightLabel, bool rightEnabled,
            out bool leftClicked, out bool rightClicked)
        {
            // Both outputs are set to false first, so they are assigned on every return path.
            leftClicked = rightClicked = false;
            if (context == null) return;
            if (context is IJournalColumnsContext columns)
            {
                columns.DrawButtonPair(leftLabel, leftEnabled, rightLabel, rightEnabled,
                    out leftClicked, out rightClicked);
                return;
            }
            // A null or empty label skips that button and leaves its clicked flag false.
            if (!string.IsNullOrEmpty(leftLabel)) leftClicked = context.DrawButton(leftLabel, leftEnabled);
            if (!string.IsNullOrEmpty(rightLabel)) rightClicked = context.DrawButton(rightLabel, rightEnabled);
        }
    }
}
