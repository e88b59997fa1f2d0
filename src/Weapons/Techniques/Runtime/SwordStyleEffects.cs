/*
 * Turns a sword style's progression rank into hit modifiers and applies them to hits the local
 * player deals. Each rank helper uses the same tiers: below 3, 3 to 5, and 6 or more. Apply looks
 * the rank up from the current session, then switches on the style to change damage, frost or
 * stagger on the HitData in place.
 */
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Techniques.Runtime
{
    /// <summary>
    ///     Maxed-style riders symmetric with the other families: sword breaks guards, water chills,
    ///     north breaks posture and hits harder the closer she is to dying.
    /// </summary>
    internal static class SwordStyleEffects
    {
        /// <summary>
        /// The finisher factor is used only while the target's health percentage is strictly below
        /// this.
        /// </summary>
        internal const float FinishThreshold = 0.3f;

        /// <summary>
        /// For example, rank 4 falls in the middle tier and gives 1.25.
        /// </summary>
        internal static float SwordFinisher(int rank)
            => rank >= 6 ? 1.5f : rank >= 3 ? 1.25f : 1f;

        internal static float WaterFrostShare(int rank)
            => rank >= 6 ? 0.2f : rank >= 3 ? 0.1f : 0f;

        internal static float NorthStagger(int rank)
            => rank >= 6 ? 1.8f : rank >= 3 ? 1.5f : 1f;

        internal static float NorthDesperation(int rank, float ownHealthFraction)
        {
            // Desperation is one minus the clamped health fraction, with NaN counted as full
            // health. Rank 6 at 25% health gives 1 + 0.4 × 0.75 = 1.3, and full health always
            // gives 1.
            var depth = rank >= 6 ? 0.4f : rank >= 3 ? 0.2f : 0f;
            var desperation = 1f - (float.IsNaN(ownHealthFraction)
                                       ? 1f
                                       : Mathf.Clamp01(ownHealthFraction));
            return 1f + depth * desperation;
        }

        internal static void Apply(HitData hit, Player attacker, Character target, SwordStyle style)
        {
            // Hits by anyone other than the local player pass through unchanged.
            if (hit == null || attacker == null || target == null || attacker != Player.m_localPlayer)
            {
                return;
            }

            // With no plugin or session the rank is 0, so the finisher, stagger and desperation
            // factors are 1 and the frost share is 0.
            var rank = MTSwordPlugin.Current?.Session?.Progress.RankFor(style) ?? 0;
            switch (style)
            {
                case SwordStyle.Sword:
                    if (target.GetHealthPercentage() < FinishThreshold)
                    {
                        hit.m_damage.Modify(SwordFinisher(rank));
                    }

                    break;
                case SwordStyle.Water:
                    var frostShare = WaterFrostShare(rank);
                    if (frostShare > 0f)
                    {
                        // Frost is taken from the total before it is added, so 100 total at rank 3
                        // adds 10 frost.
                        hit.m_damage.m_frost += hit.GetTotalDamage() * frostShare;
                    }

                    break;
                case SwordStyle.North:
                    hit.m_staggerMultiplier *= NorthStagger(rank);
                    hit.m_damage.Modify(NorthDesperation(rank, attacker.GetHealthPercentage()));
                    break;
            }
        }
    }
}
