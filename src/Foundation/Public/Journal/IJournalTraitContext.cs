/*
 * Contract that draws a list of trait cards.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalTraitContext
    {
        void DrawTraits(IReadOnlyList<JournalTraitCard> cards);
    }
}
