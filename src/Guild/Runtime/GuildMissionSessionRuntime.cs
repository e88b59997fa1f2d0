/*
 * Results of supplying a mission and of claiming its reward; the first member of each, Delivered
 * or Claimed, is 0, and both share NotReady, PersistenceFailed and DeliveryFailed.
 */
namespace PRIRONOR.Guild.Runtime
{
    internal enum GuildMissionSupplyResult
    {
        Delivered,
        NoItems,
        NotReady,
        PersistenceFailed,
        DeliveryFailed
    }

    internal enum GuildMissionRewardClaimResult
    {
        Claimed,
        InventoryFull,
        NotReady,
        PersistenceFailed,
        DeliveryFailed
    }
}
