/*
 * Power grid drawing contract: a detail view and a card grid, both keyed by page key.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalPowerGridContext
    {
        void DrawPowerDetail(string pageKey);
        void DrawPowerGrid(string pageKey, IReadOnlyList<JournalPowerCard> cards);
    }
}
