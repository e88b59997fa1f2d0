/*
 * Contract that draws one track card and returns a bool.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalTrackCardContext
    {
        bool DrawTrackCard(JournalTrackCard card);
    }
}
