/*
 * Static store of HUD strings taken from the module's language packs. Load registers the embedded
 * English and Spanish JSON packs with Jotunn's localization, parses the English pack into a
 * separate fallback table, and fills every string property through ResolveAll. EnsureLanguage
 * repeats ResolveAll only when the game's selected language differs from the last one seen. Each
 * string is looked up in the game's localization, then the Jotunn catalog, then the English table,
 * then its code default. The pack label and the pack-equipped banners are built by token
 * replacement, the label cached per ordinal and total.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Hud.Localization
{
    /// <summary>
    /// Runtime translation layer for MTHud: language-pack strings consumed
    /// by HUD/UI code through $mthud_* keys (loaded from embedded files
    /// Translations/&lt;Language&gt;.json via Jotunn).
    /// </summary>
    internal static class Tr
    {
        /// <summary>
        /// Defaults are English; ResolveAll passes each current value as the last fallback, so a
        /// key missing from every source keeps the value it held before.
        /// </summary>
        internal static string HealthFormat { get; private set; } = "Health: {0:0} / {1:0}"; // $mthud_hud_health
        internal static string StaminaFormat { get; private set; } = "Stamina: {0:0} / {1:0}"; // $mthud_hud_stamina
        internal static string ManaFormat { get; private set; } = "Mana: {0:0} / {1:0}"; // $mthud_hud_mana
        internal static string ToukiFormat { get; private set; } = "Tōki: {0:0} / {1:0}"; // $mthud_hud_touki
        internal static string ToukiMantleFormat { get; private set; } = "Tōki: {0:0} (Mantle active)"; // $mthud_hud_touki_mantle
        internal static string EmptySlot { get; private set; } = "Empty slot"; // $mthud_wheel_empty_slot
        internal static string HealthName { get; private set; } = "Health"; // $mthud_hud_name_health
        internal static string StaminaName { get; private set; } = "Stamina"; // $mthud_hud_name_stamina
        internal static string ManaName { get; private set; } = "Mana"; // $mthud_hud_name_mana
        internal static string ToukiName { get; private set; } = "Tōki"; // $mthud_hud_name_touki
        internal static string MkIntegrityName { get; private set; } = "Mk Armor"; // $mthud_hud_name_mk_integrity
        internal static string LeftHand { get; private set; } = "L"; // $mthud_hud_left_hand
        internal static string RightHand { get; private set; } = "R"; // $mthud_hud_right_hand
        internal static string WheelInstructions { get; private set; } = "Aim with the mouse\nRelease Q to use\nScroll to change pack"; // $mthud_wheel_instructions
        internal static string WheelEquip { get; private set; } = "Release Q to equip · Click to cast"; // $mthud_wheel_equip
        internal static string WheelUse { get; private set; } = "Release Q to use"; // $mthud_wheel_use

        // Missing language-pack keys fall back to the English pack text,
        // then to the code literal (last line of defense).
        private static readonly Dictionary<string, string> EnglishFallback = new Dictionary<string, string>(System.StringComparer.Ordinal);

        // Format-placeholder tokens: translators may reorder ({1:0} / {0:0}); the call
        // sites substitute them (InvariantCulture) instead of relying on .NET format order.
        private static string _packFormat = "PACK {0} / {1}";
        /// <summary>
        /// -1 marks the label cache as empty; ResolveAll resets _labelPack to it whenever the
        /// format may have changed.
        /// </summary>
        private static int _labelPack = -1, _labelTotal = -1;

        // Pack equipped banner (wheel): count {0} baked in per slot.
        private static readonly string[] PackEquippedMessages = new string[10];

        internal static void Load()
        {
            // The catalog is kept so EnsureLanguage can resolve again later without calling Load.
            var localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            var assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
            // Parsed after both packs are registered and before ResolveAll, which reads the
            // fallback table.
            LoadEnglishFallback(assembly);
            ResolveAll(localization);
        }

        internal static void EnsureLanguage()
        {
            var language = global::Localization.instance?.GetSelectedLanguage();
            // A null language or an unchanged one skips the work; since _language starts null, the
            // first non-null language after Load triggers one full re-resolve.
            if (language == null || language == _language)
                return;

            _language = language;
            ResolveAll(_catalog);
        }

        private static void ResolveAll(CustomLocalization localization)
        {
            HealthFormat = Resolve(localization, "hud_health", HealthFormat);
            StaminaFormat = Resolve(localization, "hud_stamina", StaminaFormat);
            ManaFormat = Resolve(localization, "hud_mana", ManaFormat);
            ToukiFormat = Resolve(localization, "hud_touki", ToukiFormat);
            ToukiMantleFormat = Resolve(localization, "hud_touki_mantle", ToukiMantleFormat);
            EmptySlot = Resolve(localization, "wheel_empty_slot", EmptySlot);
            HealthName = Resolve(localization, "hud_name_health", HealthName);
            StaminaName = Resolve(localization, "hud_name_stamina", StaminaName);
            ManaName = Resolve(localization, "hud_name_mana", ManaName);
            ToukiName = Resolve(localization, "hud_name_touki", ToukiName);
            MkIntegrityName = Resolve(localization, "hud_name_mk_integrity", MkIntegrityName);
            LeftHand = Resolve(localization, "hud_left_hand", LeftHand);
            RightHand = Resolve(localization, "hud_right_hand", RightHand);
            WheelEquip = Resolve(localization, "wheel_equip", WheelEquip);
            WheelUse = Resolve(localization, "wheel_use", WheelUse);
            WheelInstructions = Resolve(localization, "wheel_instructions", WheelInstructions);
            // Pack texts use fixed literals as fallbacks, not their previous values.
            _packFormat = Resolve(localization, "wheel_pack_label", "PACK {0} / {1}");
            _labelPack = -1; // invalidate the pack-label cache
            var equipped = Resolve(localization, "wheel_pack_equipped", "Pack {0} equipped");
            for (var i = 0; i < PackEquippedMessages.Length; i++)
                PackEquippedMessages[i] = equipped.Replace("{0}", (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        private static void Add(CustomLocalization localization, System.Reflection.Assembly assembly, string language)
        {
            // A missing embedded resource is skipped quietly, leaving that language unregistered.
            using (var stream = ModuleResources.Open(assembly, $"Translations/{language}.json"))
            {
                if (stream == null)
                    return;
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }

        private static void LoadEnglishFallback(System.Reflection.Assembly assembly)
        {
            using (var stream = ModuleResources.Open(assembly, "Translations/English.json"))
            {
                if (stream == null)
                    return;
                using (var reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    // Matches simple "key": "value" pairs in the raw JSON text; a key or value
                    // holding a double quote is not matched, and an escaped \n in a value becomes
                    // a real line break.
                    foreach (Match m in Regex.Matches(reader.ReadToEnd(), "\\\"([^\\\"]+)\\\"\\s*:\\s*\\\"([^\\\"]*)\\\""))
                        if (m.Groups.Count >= 3)
                            EnglishFallback[m.Groups[1].Value] = m.Groups[2].Value.Replace("\\n", "\n");
                }
            }
        }

        // Language-pack text; falls back to the English pack, then to the code literal.
        private static string Resolve(CustomLocalization localization, string key, string fallback)
        {
            // Example: key "hud_health" is looked up as $mthud_hud_health in the localizations and
            // as mthud_hud_health in the English table.
            var literal = "$mthud_" + key;
            var text = global::Localization.instance?.Localize(literal);
            // A result that is empty, equals the unresolved token, or starts with '[' counts as
            // untranslated, so the Jotunn catalog is tried next.
            if (string.IsNullOrEmpty(text) || text == literal || text.StartsWith("[", System.StringComparison.Ordinal))
                text = localization?.TryTranslate(literal);
            if (!string.IsNullOrEmpty(text) && text != literal && !text.StartsWith("[", System.StringComparison.Ordinal))
                return text;
            return EnglishFallback.TryGetValue("mthud_" + key, out var fb) ? fb : fallback;
        }

        /// <summary>"PACK {ordinal+1} / {total}" with placeholders filled by token (reorderable per language).</summary>
        // Cached by (ordinal,total): rebuild once on pack change, not every HUD refresh.
        internal static string PackLabel(int ordinal, int total)
        {
            // A cache hit returns the same string instance, so repeated calls for the same pack
            // allocate nothing.
            if (ordinal == _labelPack && total == _labelTotal && _packLabel != null)
                return _packLabel;
            _labelPack = ordinal; _labelTotal = total;
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // Replace is used instead of string.Format, so stray braces in a translation cannot
            // throw; ordinal 0 of 3 with the default format gives 'PACK 1 / 3'.
            _packLabel = _packFormat.Replace("{0}", (ordinal + 1).ToString(ci)).Replace("{1}", total.ToString(ci));
            return _packLabel;
        }

        private static CustomLocalization _catalog;
        private static string _language; // last selected language seen by EnsureLanguage

        internal static string PackEquipped(int packIndex)
        {
            return PackEquippedMessages[NormalizePack(packIndex)];
        }
        private static string _packLabel; // $mthud_wheel_pack_label per (ordinal,total)

        internal static string GetActionText(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            var loc = global::Localization.instance;
            if (loc == null) return key;
            var text = loc.Localize(key);
            // Unresolved text and a missing localization instance both return the key unchanged,
            // so callers get the key back rather than an empty string.
            if (string.IsNullOrEmpty(text) || text.StartsWith("[", System.StringComparison.Ordinal)) return key;
            return text;
        }

        internal static string Get(string key) => GetActionText(key);

        // Clamps the pack index to the baked-in banner messages.
        private static int NormalizePack(int packIndex)
        {
            // Out-of-range indices clamp to the ten prebuilt banners: -3 gives 0, 15 gives 9.
            if (packIndex < 0)
                return 0;
            if (packIndex < PackEquippedMessages.Length)
                return packIndex;
            return PackEquippedMessages.Length - 1;
        }
    }
}
