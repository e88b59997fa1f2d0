/*
 * Journal drawing contract for a callout with icon, tag, title and text.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalCalloutContext
    {
        void DrawCallout(string iconId, string tag, string title, string text);
    }
}
