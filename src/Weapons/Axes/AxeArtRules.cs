/*
 * Holds the shared numbers for axe arts and turns mastery above an art's required rank into
 * damage, range and bleed strength.
 */
using System;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using PRIRONOR.Weapons.WeaponArts;
using static Skills;
using UnityEngine;

namespace PRIRONOR.Weapons.Axes;

internal static class AxeArtRules
{
    internal const int MaximumExcessRank = 5;
    internal const float RangeStep = 0.06f;
    internal const float BleedShare = 0.08f;
    internal const float MinimumBleed = 3f;
    internal const float FuryDamageDealt = 1.30f;
    internal const double ChainIntervalSeconds = 0.30d;
    internal const float ChainSelfShare = 0.60f;
    internal const float BreachDamage = 1.35f;
    internal const float BreachStagger = 2.5f;
    internal const float BreachPush = 18f;
    internal const float BreachedDamageTaken = 1.15f;
    internal const float BreachedSeconds = 4f;

    /// <summary>
    /// The difference is clamped to 0..cap, so a rank at or below the requirement gives 0. For
    /// example, if LegacyRank gives 9 for required 3, the raw 6 is capped to 5.
    /// </summary>
    internal static int ExcessRank(int rank, int required, int cap = MaximumExcessRank) =>
        Math.Max(0, Math.Min(cap, MasteryLadderRules.LegacyRank(rank, required) - required));
    internal static float Damage(float baseMultiplier, int rank, int required, float skillFactor) =>
        WeaponArtPowerRules.Scale(baseMultiplier, ExcessRank(rank, required), skillFactor);
    /// <summary>
    /// Each excess rank adds 6%. A base range of 4 with 3 excess ranks gives 4 * 1.18 = 4.72.
    /// </summary>
    internal static float Range(float baseRange, int rank, int required) =>
        baseRange * (1f + RangeStep * ExcessRank(rank, required));
    /// <summary>
    /// Bleed is 8% of physical damage with a floor of 3. 20 damage gives 1.6, which is raised to 3,
    /// and 100 damage gives 8.
    /// </summary>
    internal static float BleedLevel(float physicalDamage) => Math.Max(MinimumBleed, physicalDamage * BleedShare);
}
