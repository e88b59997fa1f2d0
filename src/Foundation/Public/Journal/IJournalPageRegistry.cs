/*
 * Page registry contract: register providers, list all pages, find a page's provider and request
 * that a page open, with a PageOpenRequested event carrying a string.
 */
using System;
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalPageRegistry
    {
        event Action<string> PageOpenRequested;
        IJournalPageRegistration Register(IJournalPageProvider provider);
        IReadOnlyList<JournalPageDescriptor> GetAllPages();

        bool TryGetProvider(string pageId,
            out IJournalPageProvider provider);

        bool RequestOpenPage(string pageId);
    }
}
