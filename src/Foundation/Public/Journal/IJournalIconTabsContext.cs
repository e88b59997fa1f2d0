/*
 * Icon tab drawing contract taking labels, loadouts and the selected index, and returning an int.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalIconTabsContext
    {
        int DrawIconTabs(IReadOnlyList<string> labels,
            IReadOnlyList<string> loadouts, int selected);
    }
}
