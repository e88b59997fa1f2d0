/*
 * Journal drawing contract for checklists, perk rows with a locked flag, and text-and-value log
 * rows.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalChecklistContext
    {
        void DrawChecklist(string title, string tag,
            IReadOnlyList<JournalCheck> rows, string hint);

        void DrawPerkRow(string iconId, string title,
            string text, bool locked);

        void DrawLogRow(string text, string value);
    }
}
