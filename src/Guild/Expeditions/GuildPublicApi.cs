/*
 * Public expedition, guide, outpost, circle contract and posting types for the guild. Expedition
 * commands carry fixed numeric kinds and yield an outcome; arrival is judged from a plain struct
 * of facts about destination, guide, participant and distances; phases, modes, knowledge,
 * provisions and boat need describe an expedition. A guide provider reports availability for a
 * board and company, starts a leg, and is then ordered, stopped or asked for a position by
 * contract id and generation. Outpost circles expose ownership and seller data, and a rent sink
 * credits a seller by receipt.
 */
using UnityEngine;

namespace PRIRONOR.Guild.Expeditions
{
    /// <summary>
    /// Applied is value 0, so default(ExpeditionOutcome) already reads as Applied.
    /// </summary>
    public enum ExpeditionOutcome
    {
        Applied,
        Duplicate,
        StaleRevision,
        WrongPhase,
        NotAuthorized,
        Invalid,
        NotPaid,
        NotDue,
        NoGuideInformation,
        ArrivalRejected,
        GuideUnavailable,
        Busy,
        PlaceRejected
    }

    /// <summary>
    /// Numbers are written out, so inserting a member cannot shift existing ones; Snapshot is 0 and
    /// Refresh 12.
    /// </summary>
    public enum ExpeditionCommandKind
    {
        Snapshot = 0, Create = 1, SetMode = 2, ConfirmPayment = 3,
        Depart = 4, ReportDelivered = 5, RequestGuide = 6, Retreat = 7,
        Finish = 8, AddParticipant = 9, RemoveParticipant = 10, GuideOrder = 11, Refresh = 12
    }

    /// <summary>
    /// Plain struct of public fields; its default has a null destination id, all flags false and
    /// both distances 0.
    /// </summary>
    public struct ExpeditionArrivalFacts
    {
        public string TargetDestinationId; public bool GuideAlive; public bool ParticipantEnrolled;
        public float ParticipantDistance; public float GuideDistance; public bool TargetVisible;
    }

    /// <summary>
    /// Implicit numbering runs from Preparing 0 through Closed 10.
    /// </summary>
    public enum ExpeditionPhase
    {
        Preparing, Gathering, AccompaniedSearch, Identified, Returning, Dispatched,
        ReportPending, GuideAvailable, Failed, Closing, Closed
    }

    public enum ExpeditionMode
    {
        Accompany,
        Dispatch
    }

    public enum ExpeditionKnowledge
    {
        None,
        Area,
        Confirmed
    }

    public enum ExpeditionProvisions
    {
        Light,
        Standard,
        Heavy
    }

    public enum ExpeditionBoatNeed
    {
        Unlikely,
        Possible,
        Likely
    }
}

namespace PRIRONOR.Guild.Public.Expeditions
{
    public enum ExpeditionGuideAvailability
    {
        Ready,
        NoCompany,
        Busy,
        Unsupported
    }

    public enum ExpeditionGuideFact
    {
        Arrived, Retreated, CompanyLost, BackHome
    }

    public enum ExpeditionGuideOrder
    {
        Wait, Continue, Return, Farewell, Identified
    }

    /// <summary>
    /// Start takes a leg; Order, Stop and TryGuidePosition then name the contract by id plus
    /// generation number.
    /// </summary>
    public interface IExpeditionGuideProvider
    {
        ExpeditionGuideAvailability Availability(string boardId, int company);
        bool Start(ExpeditionGuideLeg leg);
        void Order(string contractId, int generation, ExpeditionGuideOrder order);
        void Stop(string contractId, int generation);
        bool TryGuidePosition(string contractId, Vector3 target, out Vector3 position);
    }
}

namespace PRIRONOR.Guild.Outposts
{
    public enum GuildOutpostDemand
    {
        Low,
        Normal,
        High
    }

    public enum GuildOutpostFeeResult
    {
        Posted,
        AlreadyPosted,
        Unavailable,
        InvalidReceipt,
        ExpiredReceipt,
        LedgerFull,
        CorruptState
    }

    public interface IGuildOutpostCircle
    {
        string CircleId { get; }
        bool IsWorldCircle { get; }
        bool IsGuildOwned { get; }
        long SellerId { get; }
        bool SellerRentEligible { get; }
    }

    public interface IGuildOutpostRentSink
    {
        bool TryCredit(long sellerId, string receiptId, int amount);
    }
}

namespace PRIRONOR.Guild.Teleport.Rules
{
    public enum CircleContractState
    {
        Unclaimed,
        Private,
        Leased,
        Sold,
        GuildNative
    }

    public enum CircleContractCommand
    {
        Claim,
        Lease,
        EndLease,
        Sell
    }
}

namespace PRIRONOR.Guild.Postings
{
    public enum GuildPostingKind
    {
        SeekingWork,
        Hiring
    }

    public enum GuildPostingState
    {
        Open,
        InProgress,
        Closed
    }

    public struct GuildPostingReceipt
    {
        public long Player;
        public string Token;
        public int Gold;
    }
}
