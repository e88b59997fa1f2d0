/*
 * Guild mission enums: mission types, seasons and offer signals as bit flags, offer reasons,
 * contract states, next actions, scout results and blocks, enrollment results, name problems and
 * enrollment states, plus an enrollment account with TryPay, Refund and Save.
 */
using System;

namespace PRIRONOR.Guild.Missions
{
    public enum GuildMissionType
    {
        Hunt,
        Gather,
        Delivery,
        Exploration,
        Defense,
        Escort
    }

    [Flags]
    public enum GuildSeasonMask
    {
        None = 0,
        Spring = 1 << 0,
        Summer = 1 << 1,
        Autumn = 1 << 2,
        Winter = 1 << 3,
        /// <summary>
        /// All is 1|2|4|8 = 15; Spring|Autumn, for example, is 5.
        /// </summary>
        All = Spring | Summer | Autumn | Winter
    }

    public enum GuildOfferReason
    {
        LocalNeed,
        SeasonalNeed,
        WorldProgress,
        TravelContract
    }

    [Flags]
    public enum GuildOfferSignals
    {
        None = 0,
        Locality = 1 << 0,
        Season = 1 << 1,
        Travel = 1 << 2,
        Progression = 1 << 3,
        /// <summary>
        /// Signals combine bitwise; Season|Progression is 2|8 = 10.
        /// </summary>
        OffSeason = 1 << 4
    }

    public enum GuildMissionContractState
    {
        Accepted,
        InProgress,
        ObjectiveComplete,
        RewardClaimed,
        Cancelled,
        Failed,
        ResolvedExternally
    }

    public enum GuildMissionNextAction
    {
        None,
        ContinueObjective,
        ReturnToBoard
    }

    public enum GuildScoutCompany { Trackers, Veterans, Elite }
    public enum GuildScoutResult { Success, Partial, Failure }
    /// <summary>
    /// GuildScoutBlock has None at 0, while a default GuildScoutResult is Success.
    /// </summary>
    public enum GuildScoutBlock { None, Unknown, SnowedIn, NotToday, AllAway }

    internal enum GuildEnrollmentResult { Success, InvalidName, Unreadable, NoCoins, SaveFailed }
    internal enum GuildNameProblem { None, Empty, TooShort, TooLong, InvalidCharacters }
    /// <summary>
    /// Unreadable is 0, so a default enrollment state is Unreadable, not NotMember.
    /// </summary>
    internal enum GuildEnrollmentState { Unreadable, NotMember, MemberNeedsName, Member }

    internal interface IGuildEnrollmentAccount
    {
        bool TryPay(int amount);
        void Refund(int amount);
        bool Save();
    }
}
