/*
 * Loads the embedded English and Spanish translation JSON into Jotunn's localization and into
 * per-language tables of string arrays, then answers text lookups. Each file is split in two.
 * Arrays become the list tables that GetList and GetRandom read, and dialogo_ arrays also become
 * numbered single tokens. The remaining plain key/value pairs go to Jotunn as JSON. Keys gathers
 * every English dialogo_ token name for LineKeys. Load must run before any Get, since _catalog
 * stays null until then and Get then returns the key itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Kernel;
using UnityEngine;

namespace PRIRONOR.Dialogue.Localization
{
    /// <summary>Text layer. Tokens stay stable in code; Spanish and English live in the
    /// embedded Translations/*.json and exist only as localized strings. CALIDAD_CODIGO:
    /// 50-NO-SYSTEM-LANGUAGE, 100-ASSET-PATH.</summary>
    internal static class Tr
    {
        private const string TokenPrefix = "mtdialogue_";

        /// <summary>
        /// KeyPattern captures the name after the mtdialogue_ prefix of a JSON key. ArrayRegex
        /// matches one "key": [ ... ] entry together with an optional trailing comma. ItemRegex
        /// reads each quoted item and allows escaped characters inside it.
        /// </summary>
        private static readonly Regex KeyPattern = new Regex(@"""mtdialogue_([^""]+)""\s*:", RegexOptions.Compiled);
        private static readonly Regex ArrayRegex = new Regex(@"""(?<key>[^""]+)""\s*:\s*\[(?<items>[^\]]*)\]\s*,?", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex ItemRegex = new Regex(@"""(?<item>(?:\\.|[^""\\])*)""", RegexOptions.Compiled);
        private static readonly List<string> Keys = new List<string>();

        private static Jotunn.Entities.CustomLocalization _catalog;

        internal static void Load()
        {
            _catalog = LocalizationManager.Instance.GetLocalization();
            Keys.Clear();
            // Clearing both collections lets Load run again without duplicating Keys.
            _listsByLanguage.Clear();
            AddLanguage("English");
            AddLanguage("Spanish");
        }

        private static void AddLanguage(string language)
        {
            string text = Read(language);
            // When a language file is absent, that language is skipped, and GetList falls back to
            // the other tables.
            if (text == null)
            {
                return;
            }
            Dictionary<string, string[]> parsedLists = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase);
            foreach (Match match in ArrayRegex.Matches(text))
            {
                string key = match.Groups["key"].Value;
                string items = match.Groups["items"].Value;
                List<string> strings = new List<string>();
                foreach (Match item in ItemRegex.Matches(items))
                {
                    // Only escaped quotes and backslashes are unescaped here; any other escape
                    // sequence is kept as written.
                    string s = item.Groups["item"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                    strings.Add(s);
                }
                // Empty arrays are dropped, so the list tables never hold a zero-length array.
                if (strings.Count == 0)
                {
                    continue;
                }
                parsedLists[key] = strings.ToArray();
                // A dialogo_ array is also split into single tokens. For example,
                // mtdialogue_dialogo_x with three items yields dialogo_x, dialogo_x_2 and
                // dialogo_x_3. Only English records these names in Keys.
                if (key.StartsWith("mtdialogue_dialogo_", System.StringComparison.Ordinal))
                {
                    string tokenName = key.Substring(TokenPrefix.Length);
                    for (int i = 0; i < strings.Count; i++)
                    {
                        string variantKey = i == 0 ? tokenName : tokenName + "_" + (i + 1);
                        _catalog?.AddTranslation(language, $"${TokenPrefix}{variantKey}", strings[i]);
                        if (language == "English")
                        {
                            Keys.Add(variantKey);
                        }
                    }
                }
            }
            _listsByLanguage[language] = parsedLists;

            // Cutting the arrays out can leave stray commas. The two replacements drop a comma
            // before a closing brace and collapse doubled commas, so Jotunn receives the rest as
            // JSON.
            string plain = ArrayRegex.Replace(text, string.Empty);
            plain = Regex.Replace(plain, @",\s*}", "\n}");
            plain = Regex.Replace(plain, @",\s*,", ",");
            _catalog?.AddJsonFile(language, plain);
            // Plain English keys starting with dialogo_ are added as well, so Keys covers both
            // array-derived lines and single-string lines.
            if (language == "English")
            {
                foreach (Match match in KeyPattern.Matches(plain))
                {
                    if (match.Groups[1].Value.StartsWith("dialogo_", System.StringComparison.Ordinal))
                    {
                        Keys.Add(match.Groups[1].Value);
                    }
                }
            }
        }

        internal static IEnumerable<string> LineKeys() => Keys;

        /// <summary>Returns the key itself when missing, so a bug shows as a visible
        /// `dialogo_*` instead of silence.</summary>
        internal static string Get(string key)
        {
            string token = $"${TokenPrefix}{key}";
            string value = _catalog?.TryTranslate(token);
            // An untranslated token comes back empty or as the token itself, and both cases map
            // back to the bare key.
            return string.IsNullOrEmpty(value) || value == token ? key : value;
        }

        internal static string Get(string key, string arg)
        {
            string text = Get(key);
            // A missing key skips formatting. A format string that does not fit its argument
            // returns the unformatted text instead of throwing.
            if (text == key)
            {
                return key;
            }
            try
            {
                return string.Format(text, arg);
            }
            catch (System.FormatException)
            {
                return text;
            }
        }

        internal static string[] GetList(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            // The game's selected language is tried first, defaulting to Spanish when none is set.
            // After it come English, then Spanish. The key works with or without the mtdialogue_
            // prefix.
            string language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : null;
            if (string.IsNullOrEmpty(language))
            {
                language = "Spanish";
            }

            string compositeKey = key.StartsWith(TokenPrefix) ? key : $"{TokenPrefix}{key}";

            if (_listsByLanguage.TryGetValue(language, out var lang) && lang.TryGetValue(compositeKey, out var items) && items.Length > 0)
            {
                return items;
            }

            if (_listsByLanguage.TryGetValue("English", out var fallback) && fallback.TryGetValue(compositeKey, out var fallbackItems) && fallbackItems.Length > 0)
            {
                return fallbackItems;
            }

            if (_listsByLanguage.TryGetValue("Spanish", out var spanish) && spanish.TryGetValue(compositeKey, out var spanishItems) && spanishItems.Length > 0)
            {
                return spanishItems;
            }

            return null;
        }

        internal static string GetRandom(string key, params object[] args)
        {
            string[] items = GetList(key);
            if (items == null || items.Length == 0)
            {
                // When no list exists, the single string is used through Get, formatted with only
                // the first argument or an empty string.
                return Get(key, args != null && args.Length > 0 ? args[0]?.ToString() : "");
            }
            // Unity's integer Random.Range excludes its upper bound, so every index from 0 to
            // Length-1 can be picked.
            string raw = items[Random.Range(0, items.Length)];
            if (args != null && args.Length > 0)
            {
                try
                {
                    return string.Format(raw, args);
                }
                catch (System.FormatException)
                {
                    return raw;
                }
            }
            return raw;
        }

        internal static string Localize(string token)
        {
            return global::Localization.instance != null ? global::Localization.instance.Localize(token) : token;
        }

        private static string Read(string language)
        {
            using (Stream stream = ModuleResources.Open(typeof(Tr).Assembly, $"Translations/{language}.json"))
            {
                // A null stream yields null, which AddLanguage treats as an absent language.
                if (stream == null)
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The outer key is the language name and the inner key is the full mtdialogue_ key. Both
        /// comparisons ignore case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string[]>> _listsByLanguage = new Dictionary<string, Dictionary<string, string[]>>(System.StringComparer.OrdinalIgnoreCase);
    }
}
