namespace PRIRONOR.SevenPowers.Public
{
    /// <summary>
    /// Adapter onto a physical publicly ranked seat.
    /// </summary>
    public interface IPowerSeat
    {
        /// <summary>Current official rank.</summary>
        int Rank { get; }
    }
}
