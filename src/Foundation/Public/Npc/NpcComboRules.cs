using System;

namespace PRIRONOR.Foundation.Public.Npc;

/// <summary>
/// Pure decisions for the hit chain: whether the next swing continues the chain, ends it
/// with the secondary attack, or stops.
/// </summary>
public static class NpcComboRules
{
    /// <summary>
    /// Extra distance allowed when deciding whether a chain swing may still start, so a
    /// target that keeps moving between swings does not break the chain.
    /// </summary>
    public const float ChainReachSlack = 1.15f;

    /// <summary>Sentinel for <c>AttackState.HitsAllowed</c>; above any weapon's <c>m_maxChainLevel</c>.</summary>
    public const int Finished = 1000;

    /// <summary>Planned swings, on the same scale as <c>m_maxChainLevel</c>; never below one.</summary>
    public static int Cap(int chainLevels, int maxHits)
    {
        // Both inputs are clamped to at least one, e.g. chainLevels 0 with maxHits 3 gives 1, and
        // chainLevels 4 with maxHits 2 gives 2.
        return Math.Max(1, Math.Min(maxHits, Math.Max(1, chainLevels)));
    }

    public static NpcComboStep Next(int hitsDone, int chainLevels, int maxHits,
        bool hasSecondary, bool secondaryPlanned)
    {
        var cap = Cap(chainLevels, maxHits);

        // Zero hits means no chain began, and reaching the cap ends it; both give Stop.
        if (hitsDone <= 0 || hitsDone >= cap)
        {
            return NpcComboStep.Stop;
        }

        // The secondary replaces only the last planned swing, e.g. cap 3 with 2 hits done.
        var isLast = hitsDone == cap - 1;
        return isLast && hasSecondary && secondaryPlanned
            ? NpcComboStep.Secondary
            : NpcComboStep.Chain;
    }

    /// <summary>
    /// Single-level weapons tail their first primary with one secondary swing when a
    /// secondary is available and planned.
    /// </summary>
    public static bool FollowsWithSecondary(int hitsDone, int chainLevels, int maxHits,
        bool hasSecondary, bool secondaryPlanned)
    {
        // maxHits is the chain population cap, not the weapon's chain levels; whether a
        // weapon is single-level is judged from chainLevels.
        return hitsDone == 1 && chainLevels <= 1 && maxHits > 1
            && hasSecondary && secondaryPlanned;
    }

    public static int HitsAfter(int hitsDone, NpcComboStep started)
    {
        // After a secondary the count jumps to Finished, so every later Next call gives Stop.
        return started == NpcComboStep.Secondary ? Finished
            : started == NpcComboStep.Chain ? hitsDone + 1
            : hitsDone;
    }

    /// <summary>
    /// Whether a chain swing is still in reach: the weapon's reach (at least 1.75m) plus
    /// the target's radius and <see cref="ChainReachSlack"/>, since the target keeps
    /// moving through the wind-up.
    /// </summary>
    public static bool InChainReach(float distance, float weaponReach, float targetRadius)
    {
        // For example, reach 1.2 is raised to 1.75; with radius 0.5 a chain swing may start up to
        // 3.4m away.
        return distance <= Math.Max(1.75f, weaponReach) + targetRadius + ChainReachSlack;
    }
}
