namespace PRIRONOR.Teleport.Rules
{
    /// <summary>Visual phase of a party void passage; transport authority is elsewhere.</summary>
    internal enum VoidPhase
    {
        /// <summary>
        /// Phases run in numeric order; None means no passage is active.
        /// </summary>
        None = 0,
        Charge = 1,
        Void = 2,
        Exit = 3,
        Arrival = 4
    }
}
