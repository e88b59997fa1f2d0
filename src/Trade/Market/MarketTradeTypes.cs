namespace PRIRONOR.Trade.Market
{
    /// <summary>
    /// Lifecycle of a trade; Settled and Cancelled are final states.
    /// </summary>
    internal enum MarketTradeOperationState
    {
        Prepared = 0,
        PlayerApplied = 1,
        Settled = 2,
        Cancelled = 3,
        ReviewRequired = 4,
        // Older names of the prepared state, still read by the store and the executor.
        Proposed = Prepared,
        SellerApplied = Prepared
    }

    /// <summary>
    /// Side of the trade from the player's point of view.
    /// </summary>
    internal enum MarketTradeDirection
    {
        PlayerBuys = 0,
        PlayerSells = 1
    }

    /// <summary>
    /// What recovery does with an unfinished trade found on load.
    /// </summary>
    internal enum MarketTradeRecoveryAction
    {
        None,
        Commit,
        Cancel,
        BlockForReview
    }
}
