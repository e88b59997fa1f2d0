/*
 * Journal drawing contract for a body study: outline and fill ids, crop bounds, fill amount, aura
 * level, region list and caption.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalBodyStudyContext
    {
        void DrawBodyStudy(string outlineId, string fillId,
            JournalFigureBounds crop, float fill, int auraLevel,
            IReadOnlyList<JournalFigureRegion> axes, string caption);
    }
}
