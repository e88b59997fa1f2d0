/*
 * Journal layout contract with Begin, Next and End calls for a two-column section, plus a button
 * pair that reports both clicks through out flags.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalColumnsContext
    {
        void BeginTwoColumns();
        void NextColumn();
        void EndTwoColumns();

        void DrawButtonPair(string leftLabel, bool leftEnabled,
            string rightLabel, bool rightEnabled,
            out bool leftClicked, out bool rightClicked);
    }
}
