/*
 * Page provider contract: id, priority, page descriptors, and rendering a page id into a journal
 * context.
 */
using System.Collections.Generic;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalPageProvider
    {
        string ProviderId { get; }
        int Priority { get; }
        IReadOnlyList<JournalPageDescriptor> GetPages();
        void RenderPage(string pageId, IJournalContext context);
    }
}
