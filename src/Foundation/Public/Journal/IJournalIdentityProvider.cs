/*
 * Identity lookup contract for a player id, returning a JournalIdentity through an out parameter.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public interface IJournalIdentityProvider
    {
        bool TryGetIdentity(long playerId, out JournalIdentity identity);
    }
}
