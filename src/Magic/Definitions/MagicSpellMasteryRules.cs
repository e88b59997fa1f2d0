/*
 * Counts how many times each spell is cast and turns that count into a mastery fraction. At full
 * mastery the fraction gives up to 10% more power and 10% less cost. Counts are stored as
 * invariant-culture integers under a prefixed spell-id key in the character's data dictionary.
 * AddUse stops counting at the rank's threshold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace PRIRONOR.Magic.Definitions
{
    public static class MagicSpellMasteryRules
    {
        public const float MaxPowerBonus = 0.10f;
        public const float MaxCostCut = 0.10f;
        private const string KeyPrefix = "PRIRONOR.Magic.Mastery.";
        /// <summary>
        /// Rank is clamped to 0..6. Rank 0 needs 30 uses, rank 2 needs 70 and rank 6 or above needs
        /// 150.
        /// </summary>
        public static int UsesToMaster(MagicRank rank) { return 30 + 20 * Math.Max(0, Math.Min(6, (int)rank)); }
        public static float Fraction(int uses, MagicRank rank)
        {
            if (uses <= 0) return 0f;
            // At rank 2, 35 uses give a fraction of 0.5, which means power ×1.05 and cost ×0.95.
            float f = uses / (float)UsesToMaster(rank);
            return f >= 1f ? 1f : f;
        }
        public static float PowerMultiplier(float fraction) { return 1f + MaxPowerBonus * Clamp01(fraction); }
        public static float CostMultiplier(float fraction) { return 1f - MaxCostCut * Clamp01(fraction); }
        public static string Key(string spellId) { return KeyPrefix + spellId; }
        public static int Uses(IDictionary<string, string> data, string spellId)
        {
            if (data == null || string.IsNullOrEmpty(spellId)) return 0;
            // Missing, unparsable, zero or negative stored values all read as 0 uses.
            return data.TryGetValue(Key(spellId), out string raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value > 0
                ? value : 0;
        }
        public static bool AddUse(IDictionary<string, string> data, MagicSpellDefinition spell)
        {
            if (data == null || spell == null) return false;
            int current = Uses(data, spell.Id);
            // Once the threshold is reached, no more uses are written and the call returns false.
            if (current >= UsesToMaster(spell.RequiredRank)) return false;
            data[Key(spell.Id)] = (current + 1).ToString(CultureInfo.InvariantCulture);
            return true;
        }
        private static float Clamp01(float v) { return float.IsNaN(v) || v < 0f ? 0f : (v > 1f ? 1f : v); }
    }
}
