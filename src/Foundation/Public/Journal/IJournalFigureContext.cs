/*
 * Journal drawing contract for an icon figure cropped to bounds with labelled regions.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalFigureContext
    {
        void DrawFigure(string iconId, JournalFigureBounds crop,
            IReadOnlyList<JournalFigureRegion> regions);
    }
}
