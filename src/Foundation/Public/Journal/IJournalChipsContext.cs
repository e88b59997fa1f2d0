/*
 * Journal drawing contract for a labelled row of chips.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalChipsContext
    {
        void DrawChipRow(string label, IReadOnlyList<JournalChip> chips);
    }
}
