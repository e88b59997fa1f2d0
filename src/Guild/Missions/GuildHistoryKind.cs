/*
 * Kinds of guild history entry: Contract is 0, and Notice, declared last, is 9.
 */
namespace PRIRONOR.Guild.Missions
{
    public enum GuildHistoryKind
    {
        Contract, Hunt, Boss, Bonus, Supplier, Exam, Promotion, Other,
        Hunting, Notice
    }
}
