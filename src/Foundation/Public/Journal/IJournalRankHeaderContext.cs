/*
 * Rank header drawing contract with icon, title, counter text and float segments.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalRankHeaderContext
    {
        void DrawRankHeader(string iconId, string title, string counter,
            IReadOnlyList<float> segments);
    }
}
