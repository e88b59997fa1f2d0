/*
 * Describes one journal page: its id, title key, sort order, category key and icon id.
 */
using System;

namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalPageDescriptor
    {
        public string PageId { get; }
        public string TitleKey { get; }
        public int Order { get; }
        public string CategoryKey { get; }
        public string IconId { get; }

        /// <summary>
        /// A shorter form with no icon; the icon id ends up empty.
        /// </summary>
        public JournalPageDescriptor(string pageId, string titleKey, int order,
            string categoryKey = null)
            : this(pageId, titleKey, order, categoryKey, null) { }

        public JournalPageDescriptor(string pageId, string titleKey, int order,
            string categoryKey, string iconId)
        {
            // Only the page id is required. A null, empty or whitespace id throws, and the other
            // strings default to empty.
            if (string.IsNullOrWhiteSpace(pageId)) throw new ArgumentException("Page ID must not be empty.", nameof(pageId));
            PageId = pageId;
            TitleKey = titleKey ?? string.Empty;
            Order = order;
            CategoryKey = categoryKey ?? string.Empty;
            IconId = iconId ?? string.Empty;
        }
    }
}
