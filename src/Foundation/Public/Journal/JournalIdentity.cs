/*
 * An immutable alias, rank and icon id; null arguments are stored as empty strings, so readers
 * need no null checks.
 */
namespace PRIRONOR.Foundation.Public.Journal
{
    public sealed class JournalIdentity
    {
        public string Alias { get; }
        public string Rank { get; }
        public string IconId { get; }

        public JournalIdentity(string alias, string rank, string iconId)
        {
            Alias = alias ?? string.Empty;
            Rank = rank ?? string.Empty;
            IconId = iconId ?? string.Empty;
        }
    }
}
