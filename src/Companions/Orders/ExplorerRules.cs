namespace PRIRONOR.Companions.Orders;

/// <summary>
/// When and where the explorer scouts ahead of his leader.
/// </summary>
internal static class ExplorerRules
{
    /// <summary>How far ahead he goes.</summary>
    internal const float LeadDistance = 14f;

    /// <summary>How far he looks once there.</summary>
    internal const float ScanRadius = 28f;

    /// <summary>How often he reports what is around.</summary>
    internal const float ReportEvery = 20f;

    /// <summary>How often he scans.</summary>
    internal const float ScanEvery = 1.5f;

    /// <summary>Whether he may strike out for himself.</summary>
    internal static bool MayScout(bool following, bool leaderAlive, bool fighting, bool returning, bool swimming)
    {
        // Every one of these conditions has to hold; any single one of them keeps him at his
        // leader's side.
        return following && leaderAlive && !fighting && !returning && !swimming;
    }

    /// <summary>
    /// Rotates his bearing as he goes, so successive ranges cover the compass
    /// instead of retracing one road.
    /// </summary>
    internal static float Bearing(int step)
    {
        // A negative step gives a negative remainder that falls through to 45, so the rotation is
        // only 0, -45, 45 for steps of zero and above.
        switch (step % 3)
        {
            case 0: return 0f;
            case 1: return -45f;
            default: return 45f;
        }
    }

    /// <summary>
    /// Whether a point he is about to walk to is safe: the ground was measured, is
    /// above the water and is about level with where he is standing.
    /// </summary>
    internal static bool SafeHeight(float ground, float centre, float water)
    {
        // NaN or infinite ground counts as unmeasured. The ground has to stand more than half a
        // metre above the water and within 2.5 of the centre height.
        return !float.IsNaN(ground) && !float.IsInfinity(ground)
            && ground > water + 0.5f
            && System.Math.Abs(ground - centre) <= 2.5f;
    }
}
