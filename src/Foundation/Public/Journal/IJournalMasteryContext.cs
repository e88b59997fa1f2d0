/*
 * Drawing contract for a list of mastery badges.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalMasteryContext
    {
        void DrawMasteryBadges(IReadOnlyList<JournalMasteryBadge> badges);
    }
}
