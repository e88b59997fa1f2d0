/*
 * Rank track drawing contract: a badge list, an int current, and current and next titles.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalRankTrackContext
    {
        void DrawRankTrack(IReadOnlyList<JournalMasteryBadge> ranks,
            int current, string currentTitle, string nextTitle);
    }
}
