/*
 * Segment label drawing contract that takes labels only.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalSegmentLabelsContext
    {
        void DrawSegmentLabels(IReadOnlyList<string> labels);
    }
}
