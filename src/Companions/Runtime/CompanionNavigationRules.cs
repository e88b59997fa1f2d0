namespace PRIRONOR.Companions.Runtime;

using System;
using Life;

internal static class CompanionNavigationRules
{
    /// <summary>Height is only an arrival guard, not a pose.</summary>
    internal const float MaxActivityHeightDifference = 1.25f;

    /// <summary>
    /// Travel takes over only when nothing more urgent holds the companion: no fight, no forced
    /// return, no swimming, no emotion, and no goal other than solo, patrol or chat.
    /// </summary>
    internal static bool PrioritizeTravel(bool requiresTravel, bool combatBusy, bool forcedReturn, bool swimming, LifeGoal goal, Emotion emotion)
        => requiresTravel
        && !combatBusy
        && !forcedReturn
        && !swimming
        && emotion == Emotion.Normal
        && (goal == LifeGoal.None || goal == LifeGoal.Solo || goal == LifeGoal.Patrol || goal == LifeGoal.Chat);

    /// <summary>
    /// NaN, infinite or negative inputs never count as arrived.
    /// </summary>
    internal static bool HasArrived(float distance, float arrivalRadius)
        => !float.IsNaN(distance)
        && !float.IsInfinity(distance)
        && distance >= 0f
        && !float.IsNaN(arrivalRadius)
        && !float.IsInfinity(arrivalRadius)
        && arrivalRadius >= 0f
        && distance <= arrivalRadius;

    /// <summary>
    /// Arrival needs both the planar radius and a vertical gap of at most 1.25 m, in either
    /// direction.
    /// </summary>
    internal static bool HasArrived(float spatialDistance, float heightDifference, float arrivalRadius)
        => HasArrived(spatialDistance, arrivalRadius)
        && HasArrived(Math.Abs(heightDifference), MaxActivityHeightDifference);
}
