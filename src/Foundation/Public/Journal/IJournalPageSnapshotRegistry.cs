/*
 * Contract with a single call that invalidates journal pages.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalPageSnapshotRegistry
    {
        void InvalidatePages();
    }
}
