namespace PRIRONOR.Villages.Dialogue
{
    /// <summary>
    /// level 0..3, "Stranger . Newcomer . Known . Renowned".
    /// </summary>
    internal enum StandingTier
    {
        /// <summary>
        /// Ordered from lowest to highest standing; comparisons rely on this order.
        /// </summary>
        Stranger,
        Newcomer,
        Known,
        Renowned
    }

    /// <summary>A single errand a villager asks for: deliver an item count for a reward.</summary>
    internal struct VillagerFavor
    {
        /// <summary>
        /// One favor: Count of ItemId in exchange for Reward; AskKey picks the request text.
        /// </summary>
        internal string ItemId;
        internal int Count;
        internal int Reward;
        internal string AskKey;
    }

    /// <summary>
    /// None means the favor has not been accepted yet.
    /// </summary>
    internal enum VillagerFavorState
    {
        None,
        Accepted,
        Done
    }
}
