using BepInEx;

namespace PRIRONOR.Trade.Market
{
    /// <summary>Market-level reason for a recorded demand adjustment.</summary>
    public enum MarketDemandDirection
    {
        /// <summary>The item recently sold below its average and became more attractive.</summary>
        Increased,
        /// <summary>The item recently sold at or above its average and became less novel.</summary>
        Reduced
    }
}
