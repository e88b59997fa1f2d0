/*
 * Segment label drawing contract that pairs labels with icon ids.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalSegmentIconsContext
    {
        void DrawSegmentLabels(IReadOnlyList<string> labels,
            IReadOnlyList<string> iconIds);
    }
}
