namespace PRIRONOR.Trade.Market
{
    /// <summary>Outcome of atomically applying one recovered player purchase marker.</summary>
    internal enum MarketPlayerReceiptState
    {
        /// <summary>
        /// ReviewRequired means the marker could not be applied automatically.
        /// </summary>
        Applied = 0,
        ReviewRequired = 1
    }
}
