/*
 * Checks whether a trade request may be served. CanAccept requires a valid operation for the
 * requesting character's player, plus everything CanReadSnapshot checks. CanReadSnapshot requires
 * that this side is the authority, the sender owns the character, the store belongs to the server
 * peer, and the player is alive, in the same world and within range.
 */
namespace PRIRONOR.Trade.Market
{
    internal static class MarketTradeRequestRules
    {
        // How close the player must stand to the merchant
        public const float InteractionDistance = 6f;
        /// <summary>
        /// The squared limit is 36, so callers pass a squared distance.
        /// </summary>
        private const float InteractionDistanceSquared = InteractionDistance * InteractionDistance;

        public static bool CanAccept(
            MarketTradeOperation operation,
            bool serverIsAuthority,
            long senderPeerId,
            long characterOwnerPeerId,
            long characterPlayerId,
            long storeOwnerPeerId,
            long serverPeerId,
            bool playerAlive,
            bool sameWorld,
            float distanceSquared)
        {
            return MarketTradeOperationRules.IsValid(operation) &&
                characterPlayerId == operation.PlayerId &&
                CanReadSnapshot(
                    serverIsAuthority,
                    senderPeerId,
                    characterOwnerPeerId,
                    storeOwnerPeerId,
                    serverPeerId,
                    playerAlive,
                    sameWorld,
                    distanceSquared);
        }

        public static bool CanReadSnapshot(
            bool serverIsAuthority,
            long senderPeerId,
            long characterOwnerPeerId,
            long storeOwnerPeerId,
            long serverPeerId,
            bool playerAlive,
            bool sameWorld,
            float distanceSquared)
        {
            // A distance of 5.9 gives 34.81 and passes; 6.1 gives 37.21 and fails. NaN, infinite
            // and negative values fail.
            return serverIsAuthority && senderPeerId > 0 &&
                   senderPeerId == characterOwnerPeerId &&
                serverPeerId > 0 && storeOwnerPeerId == serverPeerId &&
                playerAlive && sameWorld && !float.IsNaN(distanceSquared) &&
                !float.IsInfinity(distanceSquared) && distanceSquared >= 0f &&
                distanceSquared <= InteractionDistanceSquared;
        }
    }
}
