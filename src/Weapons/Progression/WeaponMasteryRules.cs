/*
 * Holds the fixed numbers of weapon mastery: the maximum rank, experience per hit and per kill,
 * and a per-kind throttle time. Rank and experience math is passed to the shared mastery ladder,
 * so these kinds share one curve, and the kind is mostly only range-checked. Bows and fists differ
 * in legacy thresholds, hit rewards, kill share and throttle.
 */
using System;
using UnityEngine;

namespace PRIRONOR.Weapons.Progression
{
    internal static class WeaponMasteryRules
    {
        internal const int MaximumRank = 7;
        internal const int MeleeHitExperience = 4;
        internal const int StaggeredHitExperience = 5;

        internal static int MaximumRankFor(WeaponMasteryKind kind)
        {
            // The kind does not change the result; it is validated so that a bad value fails here
            // with an exception.
            Validate(kind);
            return MaximumRank;
        }

        internal static int Rank(WeaponMasteryKind kind, int experience)
        {
            Validate(kind);
            return MasteryLadderRules.Rank(experience);
        }

        internal static int MinimumExperience(WeaponMasteryKind kind, int rank)
        {
            Validate(kind);
            return MasteryLadderRules.MinimumExperience(rank);
        }

        internal static int NextThreshold(WeaponMasteryKind kind, int rank)
        {
            Validate(kind);
            return MasteryLadderRules.NextThreshold(rank);
        }

        internal static int MaximumExperience(WeaponMasteryKind kind)
        {
            Validate(kind);
            return MasteryLadderRules.MaximumExperience;
        }

        internal static int Add(WeaponMasteryKind kind, int experience, int amount)
        {
            Validate(kind);
            return MasteryLadderRules.Add(experience, amount);
        }

        internal static int[] LegacyThresholds(WeaponMasteryKind kind)
        {
            Validate(kind);
            // Bows and fists keep the ten-rank legacy table; the other kinds use the melee table.
            return kind == WeaponMasteryKind.Bows || kind == WeaponMasteryKind.Fists
                ? MasteryLadderRules.LegacyTenRankThresholds
                : MasteryLadderRules.LegacyMeleeThresholds;
        }

        internal static int HitExperience(WeaponMasteryKind kind, bool staggered, float distance)
        {
            if (kind == WeaponMasteryKind.Bows)
                return 1 + (IsFinite(distance) && distance >= 25f ? 1 : 0) + (staggered ? 1 : 0);
            // Every other kind earns 5 on a staggered target and 4 otherwise, the same values as
            // the two constants above.
            return staggered ? 5 : 4;
        }

        internal static int KillExperience(
            WeaponMasteryKind kind,
            string prefab,
            bool boss,
            float maxHealth)
        {
            Validate(kind);
            int melee = KillExperienceTable.MeleeExperience(prefab, boss, maxHealth);
            // Bows receive BowShare of the melee value rather than the full amount.
            return kind == WeaponMasteryKind.Bows
                ? KillExperienceTable.BowShare(melee)
                : melee;
        }

        internal static double HitThrottleSeconds(WeaponMasteryKind kind)
        {
            // Returns 0.12 seconds for fists, 0.25 for bows and 0.65 for every other kind.
            switch (kind)
            {
                case WeaponMasteryKind.Fists:
                    return 0.12;
                case WeaponMasteryKind.Bows:
                    return 0.25;
                default:
                    return 0.65;
            }
        }

        private static void Validate(WeaponMasteryKind kind)
        {
            // Any number outside 0 to 6 cast into the enum throws ArgumentOutOfRangeException.
            if ((int)kind < 0 || (int)kind > 6)
                throw new ArgumentOutOfRangeException("kind");
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
