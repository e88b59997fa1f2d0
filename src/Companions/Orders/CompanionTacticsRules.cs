namespace PRIRONOR.Companions.Orders;

/// How a companion fights. Chosen from its profession.
internal enum CombatPosture
{
    Melee,

    Vanguard,

    /// Stands off and shoots.
    Ranged,

    Support,
}

/// <summary>
/// The fighting and movement decisions of the companions, written out.
///
/// Pure, so a test can pin every behaviour.
/// </summary>
internal static class CompanionTacticsRules
{
    /// <summary>Spacing factor while sneaking.</summary>
    internal const float SneakSpacingFactor = 0.6f;

    /// <summary>Closer than this to his target, a ranged companion backs off.</summary>
    internal const float RangedTooClose = 5f;

    /// <summary>How long he may be cornered before he fights in melee.</summary>
    internal const float RangedCornerSeconds = 3f;

    /// <summary>At what share of his life a companion counts as wounded.</summary>
    internal const float WoundedFraction = 0.7f;

    /// <summary>How close a healer stays to the people he mends.</summary>
    internal const float HealerReach = 8f;

    /// <summary>How close a tank stands to the leader.</summary>
    internal const float GuardOffset = 2f;

    /// <summary>How far around he looks for a ladder.</summary>
    internal const float LadderSearch = 15f;

    /// <summary>How close it has to be for him to just take it.</summary>
    internal const float LadderUse = 1.6f;

    /// <summary>How much higher the leader has to be before anyone bothers finding the way up.</summary>
    internal const float LadderLeaderAbove = 2f;

    /// <summary>How close the way up has to put you to his level before it helps.</summary>
    internal const float LadderExitTolerance = 2.5f;

    /// <summary>Share of health healed a second while resting.</summary>
    internal const float RestHealPerSecond = 0.005f;

    /// <summary>Rest healing multiplier near a fire.</summary>
    internal const float RestFireBonus = 2f;

    /// <summary>What a profession means in a fight.</summary>
    internal static CombatPosture Posture(int role)
    {
        // Role numbers map onto postures here: 1 is the vanguard, 2, 4 and 5 shoot, 3 supports,
        // and every other value, negative or unknown ones included, fights in melee.
        switch (role)
        {
            case 1: return CombatPosture.Vanguard;
            case 2:
            case 4:
            case 5: return CombatPosture.Ranged;
            case 3: return CombatPosture.Support;
            default: return CombatPosture.Melee;
        }
    }

    /// <summary>The leader is trying not to be heard, and is not fighting.</summary>
    internal static bool Sneak(bool leaderCrouching, bool fighting)
    {
        // A crouching leader only counts as sneaking while nobody is fighting, so a fight that has
        // already started is never held back by crouching.
        return leaderCrouching && !fighting;
    }

    /// <summary>No fight is started while sneaking.</summary>
    internal static bool MayStartFight(bool sneaking)
    {
        return !sneaking;
    }

    /// <summary>A ranged man with something close to him walks back.</summary>
    internal static bool ShouldBackOff(CombatPosture posture, float distanceToTarget, bool backBlocked)
    {
        // Only ranged postures back off, and only when the way behind is open; a blocked ranged
        // man stays put and counts toward ForcedMelee instead.
        return posture == CombatPosture.Ranged
            && distanceToTarget < RangedTooClose
            && !backBlocked;
    }

    /// <summary>
    /// He cannot open the distance. After a little of that he fights.
    /// </summary>
    internal static bool ForcedMelee(CombatPosture posture, float distanceToTarget, float corneredSeconds)
    {
        // Support is cornered like a shooter but never backs off, so a healer caught under five
        // metres turns to melee after three seconds.
        return (posture == CombatPosture.Ranged || posture == CombatPosture.Support)
            && distanceToTarget < RangedTooClose
            && corneredSeconds >= RangedCornerSeconds;
    }

    /// <summary>Hurt below the wounded share of his life.</summary>
    internal static bool Wounded(float health, float max)
    {
        // A max of zero or less never counts as wounded, which also keeps the division from
        // running on a zero max.
        return max > 0f && health / max < WoundedFraction;
    }

    /// <summary>A healer comes to the wounded. Inside reach there is nothing to do.</summary>
    internal static bool HealerShouldMove(float distanceToWounded)
    {
        // At exactly eight metres the healer stays where he is.
        return distanceToWounded > HealerReach;
    }

    /// <summary>
    /// The tank takes what is closer to the leader than to him, within range.
    /// </summary>
    internal static bool TankShouldIntercept(float tankToEnemy, float leaderToEnemy)
    {
        // The enemy has to be nearer the leader than the tank and under twelve metres from the
        // leader; at equal distances the tank does not move.
        return leaderToEnemy < tankToEnemy && leaderToEnemy < 12f;
    }

    /// <summary>
    /// Whether the top of the ladder is worth taking him to at all: the leader has
    /// to be above them, and the exit height has to be the leader's.
    /// </summary>
    internal static bool LadderUseful(float leaderAbove, float exitY, float leaderY)
    {
        // Both tests must hold, for example with the leader 3 above and an exit at 10.0 against a
        // leader at 12.0, the ladder is useful because 2.0 is within 2.5.
        return leaderAbove > LadderLeaderAbove
            && System.Math.Abs(exitY - leaderY) <= LadderExitTolerance;
    }

    /// <summary>Health a second while at rest. Fighting stops it.</summary>
    internal static float RestHeal(bool nearFire, bool fighting)
    {
        // Resting heals 0.5% of health a second, or 1% beside a fire, and nothing at all while
        // fighting.
        return fighting ? 0f : RestHealPerSecond * (nearFire ? RestFireBonus : 1f);
    }
}
