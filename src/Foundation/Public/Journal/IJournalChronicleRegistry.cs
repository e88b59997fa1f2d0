/*
 * Chronicle registry: register a service for a handle, or try to fetch one.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalChronicleRegistry
    {
        IJournalChronicleRegistration Register(IJournalChronicleService service);
        bool TryGet(out IJournalChronicleService service);
    }
}
