/*
 * Pure arithmetic for decoy strength: every rank is clamped to 0..6 first, and the clamped rank
 * sets hit capacity and lifetime. A mirage uses the weaker of its water and wind ranks.
 */
namespace PRIRONOR.Magic.Execution.Decoys;

public static class DecoyRules
{
    public const int MaxActivePerCaster = 1;
    public static int ClampRank(int rank) => rank < 0 ? 0 : rank > 6 ? 6 : rank;
    public static int EarthRank(int earthRank) => ClampRank(earthRank);
    public static int MirageRank(int waterRank, int windRank) => System.Math.Min(ClampRank(waterRank), ClampRank(windRank));
    /// <summary>
    /// Rank 0 gives 10 hits and rank 6 gives 22; a rank of 9 clamps to 6.
    /// </summary>
    public static int HitCapacity(int rank) => 10 + 2 * ClampRank(rank);
    /// <summary>
    /// Ranges from 15 s at rank 0 to 27 s at rank 6.
    /// </summary>
    public static float DurationSeconds(int rank) => 15f + 2f * ClampRank(rank);
    /// <summary>
    /// Capacity 12 with 5 hits received leaves 7, and 12 or more hits leave 0.
    /// </summary>
    public static int RemainingHits(int capacity, int receivedHits) => capacity <= 0 ? 0 : receivedHits <= 0 ? capacity : receivedHits < capacity ? capacity - receivedHits : 0;
    /// <summary>
    /// NaN, infinite or non-positive durations and non-finite elapsed times count as expired.
    /// </summary>
    public static bool ShouldExpire(int capacity, int receivedHits, float elapsed, float duration) => RemainingHits(capacity, receivedHits) == 0 || float.IsNaN(duration) || float.IsInfinity(duration) || duration <= 0f || float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed >= duration;
}
