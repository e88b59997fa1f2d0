/*
 * Loads the embedded English and Spanish translation files, registering plain strings with the
 * catalog and keeping string arrays in a per-language table. Keys are normalized to the module
 * prefix, with or without the leading $, so callers can pass short names. Value resolves one
 * string through the catalog. GetList, GetAt and GetRandom pick from the cached arrays, falling
 * back from the selected language to English and then Spanish, and GetAt and GetRandom drop back
 * to Value when no list exists. Load must run first; until then the catalog is unset and the
 * tables are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Managers;

namespace PRIRONOR.Monsters.Localization
{
    /// <summary>Embedded translations registered in Jotunn's localization catalog, including string lists.</summary>
    public static class Tr
    {
        private const string TokenPrefix = "mtmonsters_";

        /// <summary>
        /// Matches one "key": [ ... ] entry together with an optional trailing comma. The items
        /// part ends at the first ], so an item containing that character would cut the list short.
        /// </summary>
        private static readonly Regex ArrayRegex = new Regex(
            "\"(?<key>[^\"]+)\"\\s*:\\s*\\[(?<items>[^\\]]*)\\]\\s*,?",
            RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Captures one quoted string, allowing backslash escapes inside it.
        /// </summary>
        private static readonly Regex ItemRegex = new Regex(
            "\"(?<item>(?:\\\\.|[^\"\\\\])*)\"",
            RegexOptions.Compiled);

        /// <summary>
        /// Maps each language name to its lists, keyed by list name with the prefix but without the
        /// $.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string[]>> _listsByLanguage =
            new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);

        private static Jotunn.Entities.CustomLocalization _catalog;

        public static void Load()
        {
            Jotunn.Entities.CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            // Clearing first means a repeated Load starts from fresh tables; English is added
            // before Spanish.
            _listsByLanguage.Clear();
            Assembly assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
        }

        public static string Value(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return string.Empty;
            }

            // Normalizes to $mtmonsters_ plus the name. "humanoids_help" and
            // "mtmonsters_humanoids_help" both become "$mtmonsters_humanoids_help", and a key that
            // already has the full form is kept as it is.
            string fullKey = key.StartsWith("$" + TokenPrefix)
                ? key
                : "$" + TokenPrefix + (key.StartsWith(TokenPrefix)
                    ? key.Substring(TokenPrefix.Length)
                    : key);
            string translated = _catalog?.TryTranslate(fullKey);
            // A missing or untranslated entry returns the caller's key unchanged rather than the
            // token; this includes any call made before Load.
            return string.IsNullOrEmpty(translated) || translated == fullKey ? key : translated;
        }
        public static string Token(string key) { return "$" + TokenPrefix + key; }

        public static string[] GetList(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            string language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : null;
            // When the game has no localization instance, the Spanish table is tried first.
            if (string.IsNullOrEmpty(language)) language = "Spanish";
            string itemKey = key.TrimStart('$');
            itemKey = itemKey.StartsWith(TokenPrefix) ? itemKey : TokenPrefix + itemKey;
            Dictionary<string, string[]> lists;
            string[] list;
            if (_listsByLanguage.TryGetValue(language, out lists) && lists.TryGetValue(itemKey, out list) && list.Length > 0)
                return list;
            string[] fallback;
            if (_listsByLanguage.TryGetValue("English", out lists) && lists.TryGetValue(itemKey, out fallback) && fallback.Length > 0)
                return fallback;
            if (_listsByLanguage.TryGetValue("Spanish", out lists) && lists.TryGetValue(itemKey, out fallback) && fallback.Length > 0)
                return fallback;
            return null;
        }

        public static string GetAt(string key, int index, params object[] args)
        {
            string[] list = GetList(key);
            if (list == null || list.Length == 0) return Value(key);
            // Negative indexes are mirrored and large ones wrap around. With three items, index -4
            // becomes 4, and 4 % 3 = 1 selects the second item.
            if (index < 0) index = -index;
            string template = list[index % list.Length];
            // A template whose placeholders don't fit the arguments is returned unformatted
            // instead of throwing.
            try { return args != null && args.Length > 0 ? string.Format(template, args) : template; }
            catch (FormatException) { return template; }
        }

        public static string GetRandom(string key, params object[] args)
        {
            string[] list = GetList(key);
            if (list == null || list.Length == 0) return Value(key);
            // The integer overload of Random.Range excludes its upper bound, so every item can be
            // picked and no index runs past the end.
            string template = list[UnityEngine.Random.Range(0, list.Length)];
            try { return args != null && args.Length > 0 ? string.Format(template, args) : template; }
            catch (FormatException) { return template; }
        }

        private static void Add(Jotunn.Entities.CustomLocalization localization, Assembly assembly,
            string language)
        {
            // A language whose resource cannot be opened is skipped, leaving no list table for it.
            using (Stream stream = ModuleResources.Open(assembly, "Translations/" + language + ".json"))
            {
                if (stream == null) return;
                string text;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
                Dictionary<string, string[]> arrays = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (Match match in ArrayRegex.Matches(text))
                {
                    string rawKey = match.Groups["key"].Value.TrimStart('$');
                    string key = rawKey.StartsWith(TokenPrefix) ? rawKey : TokenPrefix + rawKey;
                    string itemsText = match.Groups["items"].Value;
                    List<string> items = new List<string>();
                    foreach (Match item in ItemRegex.Matches(itemsText))
                    {
                        // Undoes only the quote and backslash escapes; any other escape stays as
                        // written.
                        string value = item.Groups["item"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                        items.Add(value);
                    }
                    if (items.Count == 0) continue;
                    // A later array with the same key in one file replaces the earlier one.
                    arrays[key] = items.ToArray();
                    // Each item is registered under both a 1-based and a 0-based suffix, from the
                    // last item to the first. For example, items [a, b] give _2=b, _1=b, _1=a,
                    // _0=a. Because the next item's 0-based key is overwritten by the 1-based key,
                    // the final _1 is a. The bare key maps to the first item.
                    for (int i = items.Count - 1; i >= 0; i--)
                    {
                        string indexedKey = "$" + key + "_" + (i + 1);
                        localization.AddTranslation(ref language, ref indexedKey, items[i]);
                        indexedKey = "$" + key + "_" + i;
                        localization.AddTranslation(ref language, ref indexedKey, items[i]);
                        if (i == 0)
                        {
                            indexedKey = "$" + key;
                            localization.AddTranslation(ref language, ref indexedKey, items[0]);
                        }
                    }
                }
                // Replaces any table left from an earlier Load for this language.
                _listsByLanguage[language] = arrays;
                // Cuts the arrays out of the text and cleans up the stray commas their removal can
                // leave, so the remainder is flat key-to-string JSON for the catalog. For example,
                // removing a final array leaves a comma before }, which the first replace removes.
                string jsonOnly = ArrayRegex.Replace(text, "");
                jsonOnly = Regex.Replace(jsonOnly, ",\\s*}", "\n}");
                jsonOnly = Regex.Replace(jsonOnly, ",\\s*,", ",");
                localization.AddJsonFile(language, jsonOnly);
            }
        }
    }
}
