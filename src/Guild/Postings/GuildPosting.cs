/*
 * Record of one job posting: the two parties, the trade, the daily price and duration, the
 * escrowed deposit, the state, the end time, and the complaint and rating flags.
 */
namespace PRIRONOR.Guild.Postings
{
    public sealed class GuildPosting
    {
        public int Id;
        public GuildPostingKind Kind;
        public string AuthorName = string.Empty, OtherName = string.Empty;
        public int Trade;
        public int PricePerDay;
        public int Days;
        public long Author, Other;
        public GuildPostingState State;
        public double End;
        public int Deposit;
        public bool Complaint, AuthorRated, OtherRated;

        public int Total { get { return PricePerDay * Days; } }
        /// <summary>
        /// A Hiring posting is paid by its author and worked by the taker; any other kind swaps the
        /// two roles.
        /// </summary>
        public long Payer { get { return Kind == GuildPostingKind.Hiring ? Author : Other; } }
        public long Worker { get { return Kind == GuildPostingKind.Hiring ? Other : Author; } }
    }
}
