/*
 * Event source raising PagesChanged with no arguments.
 */
using System;

namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalPageChangeSource
    {
        event Action PagesChanged;
    }
}
