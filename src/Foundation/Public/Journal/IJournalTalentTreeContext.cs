/*
 * Contract that draws a talent tree identified by its id.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalTalentTreeContext
    {
        void DrawTalentTree(string treeId);
    }
}
