/*
 * Maps some settings to sub-group categories and does accent-insensitive search over setting text.
 * Normalize is the common form: search text and query terms must both pass through it, because
 * SearchTerms normalizes terms and Matches and Highlight compare them with ordinal IndexOf.
 * Category looks keys up in three static group tables, chosen by module and section, and falls
 * back to the section name.
 */
using System;
using System.Globalization;
using System.Text;

namespace PRIRONOR.Journal.UI
{
    internal static class JournalSettingsRules
    {
        internal static string Category(string module, string section, string key)
        {
            // Only these three module and section pairs have group tables, so every other setting
            // keeps its section as its category.
            Group[] groups = module == "elriren.mt.armormk" && section == "Mk-I Armor"
                ? ArmorGroups
                : module == "elriren.mt.touki" && section == "4. Mantle"
                    ? MantleGroups
                    : module == "elriren.mt.touki" && section == "Body"
                        ? BodyGroups
                    : null;
            // The first group listing the key wins, so a key repeated across groups lands in the
            // earlier one. A key found in no group falls through to the section.
            if (groups != null)
                for (int group = 0; group < groups.Length; group++)
                    for (int setting = 0; setting < groups[group].Keys.Length; setting++)
                        if (groups[group].Keys[setting] == key) return groups[group].Id;
            return section;
        }

        internal static string Normalize(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            // FormD splits a precomposed accented letter into a base letter plus a combining mark,
            // and the loop drops that mark. So "É" becomes "e" and keeps the same length.
            string decomposed = text.Normalize(NormalizationForm.FormD);
            StringBuilder result = new StringBuilder(decomposed.Length);
            for (int index = 0; index < decomposed.Length; index++)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(decomposed[index]) == UnicodeCategory.NonSpacingMark) continue;
                result.Append(char.ToLowerInvariant(decomposed[index]));
            }
            return result.ToString();
        }

        internal static string Highlight(string label, string[] terms)
        {
            string normalized = Normalize(label);
            // Highlight reuses indices from the normalized text on the original label, so it only
            // does so when normalization kept the length. Otherwise the label is returned without
            // bold.
            if (normalized.Length != label.Length) return label;
            int first = -1;
            int length = 0;
            for (int index = 0; index < terms.Length; index++)
            {
                int found = normalized.IndexOf(terms[index], StringComparison.Ordinal);
                // The earliest match across all terms is bolded. On equal positions, the strict <
                // keeps the term that appears first in the array.
                if (found >= 0 && (first < 0 || found < first)) { first = found; length = terms[index].Length; }
            }
            return first < 0
                ? label
                : label.Substring(0, first) + "<b>" + label.Substring(first, length) + "</b>" + label.Substring(first + length);
        }

        internal static string[] SearchTerms(string query)
        {
            // A null, empty or all-whitespace query yields an empty array, and Matches then
            // accepts every setting.
            return Normalize(query).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static bool Matches(string searchText, string[] terms, bool changedOnly, bool changed)
        {
            // The changed-only filter is applied before the terms. Every term must occur somewhere
            // in searchText, in any order.
            if (changedOnly && !changed) return false;
            for (int index = 0; index < terms.Length; index++)
                if (searchText.IndexOf(terms[index], StringComparison.Ordinal) < 0) return false;
            return true;
        }

        private static readonly Group[] ArmorGroups =
        {
            new Group("protection", "Armor", "Integrity", "IntegrityBase", "IntegrityRegenPerSecond", "IntegrityRegenDelay", "EitrPerIntegrity", "HealthPerPiece", "HealthRegen", "ExtraDamagePerPiece"),
            new Group("movement", "ManaRun", "ManaJog", "ManaJump", "Swim", "DodgeDisabled", "FallDamage"),
            new Group("cannon", "BulletDamage", "CannonDamageMultiplier", "CannonDurability", "CannonFireRate", "BulletHeat", "HeatCooldown", "ManaPerShot", "CannonWearPerShot", "BulletSpeed", "BulletSize"),
            new Group("shield", "ShieldBlock", "DisruptionMana", "DisruptionCooldown", "DisruptionWear"),
            new Group("upkeep", "ManaPerSecond", "WearPerHit", "WearPerSecond"),
            new Group("appearance", "SizeWithMk1", "HandShieldScale")
        };
        private static readonly Group[] MantleGroups =
        {
            new Group("capacity", "CapacityScale", "EnduranceScale", "BarBase", "BarPerLevel", "CapacityReference"),
            new Group("recharge", "RechargeDelay", "RefundMax", "ActivationCost", "RegenSecondsLv1", "RegenSecondsLv10", "RegenDelay", "RegenRestMultiplier", "RegenMantleMultiplier", "RegenWithMantle"),
            new Group("fatigue", "TransferLoss", "DurationLv1", "DurationLv10", "DurationFleeing", "FatigueFraction", "FatigueMax", "FatigueEmptied", "Fatigue")
        };
        private static readonly Group[] BodyGroups =
        {
            new Group("training", "CombatWeight", "MovementWeight", "DexterityWeight", "WorkWeight", "EffortPerTrainedStaminaPoint"),
            new Group("body_benefits", "TrainedStaminaMaximum", "MaxHealthAtFullBody", "HealthRegenAtFullBody", "StaminaRegenAtFullBody", "SwimStaminaSavingAtFullBody", "SwimSpeedAtFullBody", "HealthPerBodyLevel", "UnawakenedHealthMultiplier"),
            new Group("touki_benefits", "ToukiMultiplier", "ToukiMultiplierAtLevel10")
        };

        /// <summary>
        /// Pairs a category id with the setting keys that belong to it.
        /// </summary>
        private sealed class Group
        {
            internal readonly string Id;
            internal readonly string[] Keys;
            internal Group(string id, params string[] keys) { Id = id; Keys = keys; }
        }
    }
}
