using PRIRONOR.Magic.Progression;
using UnityEngine;

namespace PRIRONOR.Magic.Public
{
    /// <summary>Public, defensive reader for the character-bound Control reserve skill.</summary>
    public static class MagicMastery
    {
        /// <summary>Control's published 0..100 value, or zero for a missing player.</summary>
        public static float GetControl(Player player)
        {
            return player != null && MagicReserveSkill.Control != Skills.SkillType.None
                ? player.GetSkillLevel(MagicReserveSkill.Control) : 0f;
        }

        /// <summary>
        /// Control mastery as a cost multiplier, eased with a <c>u^0.85</c> curve so the first points of
        /// Control count for proportionally more: 10 → ~0.943, 50 → ~0.778, 100 → 0.60 (a 40% saving at max).
        /// </summary>
        public static float CostMultiplier(Player player)
        {
            // Example: Control 50 gives 0.5^0.85 ≈ 0.555, so 1 − 0.4 × 0.555 ≈ 0.778.
            return 1f - 0.4f * Mathf.Pow(GetControl(player) / 100f, 0.85f);
        }
    }
}
