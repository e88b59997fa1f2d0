/*
 * Tab drawing contract taking labels and the selected index, and returning an int.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalTabsContext
    {
        int DrawTabs(IReadOnlyList<string> labels, int selected);
    }
}
