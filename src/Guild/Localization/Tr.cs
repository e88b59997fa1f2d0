/*
 * Loads the mod's English and Spanish translation files into Jotunn's localization and answers
 * lookups from it. Load must run first: it stores the catalog that Get reads and rebuilds the list
 * cache read by GetList, GetAt and GetRandom. Add splits each file in two. JSON arrays become
 * cached lists plus one token per item, and the remaining plain entries go to Jotunn as JSON.
 * Lookups normalize keys to the mtguild_ prefix and return the key itself when nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Guild.Localization
{
    /// <summary>
    /// Translation access for PRIRONOR.Guild.
    /// </summary>
    internal static class Tr
    {
        /// <summary>
        /// Lets "x", "mtguild_x" and "$mtguild_x" all reach the same entry.
        /// </summary>
        private const string TokenPrefix = "mtguild_";

        /// <summary>
        /// Null until Load runs, and Get then returns every key unchanged.
        /// </summary>
        private static CustomLocalization _catalog;

        internal static void Load()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            _listsByLanguage.Clear();
            var assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
        }

        internal static string Token(string key) { return "$" + TokenPrefix + key; }

        internal static string Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return string.Empty;

            // Example: "guild_mail_day" and "mtguild_guild_mail_day" both become
            // "$mtguild_guild_mail_day".
            string token = key.StartsWith("$" + TokenPrefix)
                ? key
                : "$" + TokenPrefix + (key.StartsWith(TokenPrefix) ? key.Substring(TokenPrefix.Length) : key);

            var catalog = _catalog;
            string value = catalog != null ? catalog.TryTranslate(token) : null;
            // A missing translation, or one equal to the token, yields the original key;
            // GetLetterBody compares against it to detect an absent variant.
            return !string.IsNullOrEmpty(value) && value != token ? Keys(value) : key;
        }

        /// <summary>
        /// Runs the game's Localize over the whole text only when it contains "$KEY_" and both the
        /// Localization and ZInput instances exist.
        /// </summary>
        private static string Keys(string text)
        {
            if (text.IndexOf("$KEY_", StringComparison.Ordinal) < 0
                || global::Localization.instance == null
                || ZInput.instance == null)
                return text;

            return global::Localization.instance.Localize(text);
        }

        /// <summary>
        /// A bad format string, such as stray braces, returns the text unformatted instead of
        /// throwing.
        /// </summary>
        internal static string Format(string key, params object[] arguments)
        {
            string text = Get(key);
            try
            {
                return string.Format(CultureInfo.CurrentCulture, text, arguments);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>
        /// Tries the selected language, then English, then Spanish, and treats an empty list as
        /// missing. Spanish is also used as the selected language when the game gives none. Null
        /// means no list matched.
        /// </summary>
        internal static string[] GetList(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            string language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : null;
            if (string.IsNullOrEmpty(language))
                language = "Spanish";

            string token = key.TrimStart('$');
            token = token.StartsWith(TokenPrefix) ? token : TokenPrefix + token;

            Dictionary<string, string[]> map;
            string[] items;
            if (_listsByLanguage.TryGetValue(language, out map)
                && map.TryGetValue(token, out items)
                && items.Length > 0)
                return items;
            if (_listsByLanguage.TryGetValue("English", out map)
                && map.TryGetValue(token, out items)
                && items.Length > 0)
                return items;
            if (_listsByLanguage.TryGetValue("Spanish", out map)
                && map.TryGetValue(token, out items)
                && items.Length > 0)
                return items;
            return null;
        }

        internal static string GetAt(string key, int index, params object[] args)
        {
            var items = GetList(key);
            if (items == null || items.Length == 0)
                return Get(key);

            // Negative indexes are mirrored, then wrapped: with three items, -4 becomes 4 and
            // picks item 1.
            if (index < 0)
                index = -index;
            string format = items[index % items.Length];

            // Without arguments the item is returned raw, so its braces are never parsed.
            if (args == null || args.Length == 0)
                return format;

            try
            {
                return string.Format(CultureInfo.CurrentCulture, format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }

        internal static string GetRandom(string key, params object[] args)
        {
            var items = GetList(key);
            if (items == null || items.Length == 0)
                return Get(key);

            var format = items[UnityEngine.Random.Range(0, items.Length)];

            if (args == null || args.Length == 0)
                return format;

            try
            {
                return string.Format(CultureInfo.CurrentCulture, format, args);
            }
            catch (FormatException)
            {
                return format;
            }
        }

        /// <summary>
        /// Matches "key": [ ... ] with an optional trailing comma; the items group ends at the
        /// first closing bracket.
        /// </summary>
        private static readonly Regex ArrayRegex = new Regex(
            "\"(?<key>[^\"]+)\"\\s*:\\s*\\[(?<items>[^\\]]*)\\]\\s*,?",
            RegexOptions.Compiled | RegexOptions.Singleline);
        private static readonly Regex ItemRegex = new Regex(
            "\"(?<item>(?:\\\\.|[^\"\\\\])*)\"",
            RegexOptions.Compiled);
        /// <summary>
        /// Maps language, then list key, to items; both levels ignore case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string[]>> _listsByLanguage =
            new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);

        private static void Add(CustomLocalization localization, Assembly assembly, string language)
        {
            using (var stream = ModuleResources.Open(assembly, "Translations/" + language + ".json"))
            {
                // A language without an embedded file is skipped and gets no cached lists.
                if (stream == null)
                    return;

                string json;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                }

                var lists = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (Match match in ArrayRegex.Matches(json))
                {
                    string rawKey = match.Groups["key"].Value.TrimStart('$');
                    string key = rawKey.StartsWith(TokenPrefix) ? rawKey : TokenPrefix + rawKey;
                    string items = match.Groups["items"].Value;
                    var values = new List<string>();
                    foreach (Match item in ItemRegex.Matches(items))
                    {
                        // Only escaped quotes and backslashes are unescaped; other escapes stay as
                        // written.
                        string value = item.Groups["item"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                        values.Add(value);
                    }

                    if (values.Count > 0)
                    {
                        lists[key] = values.ToArray();
                        // Every item becomes its own suffixed token (key_0 and key_1 for the
                        // first item, and so on), with the first item also under the bare token.
                        for (int i = 0; i < values.Count; i++)
                        {
                            // With items a, b, c the calls write key_0, key_1 and key as a, then
                            // key_1 and key_2 as b, then key_2 and key_3 as c.
                            string token = "$" + key + "_" + i;
                            localization.AddTranslation(ref language, ref token, values[i]);
                            token = "$" + key + "_" + (i + 1);
                            localization.AddTranslation(ref language, ref token, values[i]);
                            if (i == 0)
                            {
                                token = "$" + key;
                                localization.AddTranslation(ref language, ref token, values[0]);
                            }
                        }
                    }
                }

                // Replaces this language's cached lists, with an empty set when the file has no
                // arrays.
                _listsByLanguage[language] = lists;

                // Removing arrays leaves stray commas: {"a": "x", "l": ["p"]} becomes {"a": "x",
                // }, which the next line turns into {"a": "x"\n}; doubled commas are then
                // collapsed.
                string cleaned = ArrayRegex.Replace(json, "");
                cleaned = Regex.Replace(cleaned, ",\\s*}", "\n}");
                cleaned = Regex.Replace(cleaned, ",\\s*,", ",");
                localization.AddJsonFile(language, cleaned);
            }
        }
    }
}
