using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PRIRONOR.Villages.Localization
{
    internal static class Tr
    {
        // One prefix for every string this mod reads, in code and in its own JSON
        // alike, so no other mod's key can land in this catalog.
        private const string TokenPrefix = "mtvillages_";
        private static CustomLocalization _catalog;

        internal static void Load()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            // Lists are rebuilt on each Load, so stale entries from an earlier load are dropped.
            _listsByLanguage.Clear();
            var assembly = typeof(Tr).Assembly;
            // English is added first; GetList falls back to it before Spanish.
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
        }

        internal static string Token(string key)
        {
            return "$" + TokenPrefix + key;
        }

        internal static string Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }
            // CustomLocalization owns language selection and returns its key for misses.
            var value = _catalog == null ? null : _catalog.TryTranslate(Token(key));
            // A miss comes back as the token itself, so that is treated like no translation and
            // the bare key is returned.
            if (!string.IsNullOrEmpty(value) && value != Token(key))
            {
                return value;
            }
            // Returning the key makes missing strings visible instead of blank.
            return key;
        }

        /// <summary>All strings for a JSON array key in the active language (falls back to English, then Spanish).</summary>
        internal static string[] GetList(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            var language = global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : null;
            // Without a running game localization, Spanish is assumed.
            if (string.IsNullOrEmpty(language))
            {
                language = "Spanish";
            }
            // The lists are stored under the prefixed key, so accept both forms.
            var withPrefix = key.StartsWith(TokenPrefix) ? key : TokenPrefix + key;
            Dictionary<string, string[]> lang;
            string[] arr;
            // Empty arrays are never stored, but the length check keeps the fallback chain going
            // anyway.
            if (_listsByLanguage.TryGetValue(language, out lang) && lang.TryGetValue(withPrefix, out arr) && arr.Length > 0)
            {
                return arr;
            }
            if (_listsByLanguage.TryGetValue("English", out lang) && lang.TryGetValue(withPrefix, out arr) && arr.Length > 0)
            {
                return arr;
            }
            if (_listsByLanguage.TryGetValue("Spanish", out lang) && lang.TryGetValue(withPrefix, out arr) && arr.Length > 0)
            {
                return arr;
            }
            return null;
        }

        /// <summary>Random string from a JSON array key, e.g. a greeting or farewell.</summary>
        internal static string GetRandom(string key)
        {
            var arr = GetList(key);
            if (arr == null || arr.Length == 0)
            {
                return Get(key);
            }
            // Unity's int Range excludes the max, so every index from 0 to Length-1 can come out.
            return arr[UnityEngine.Random.Range(0, arr.Length)];
        }

        /// <summary>Item by index from a JSON array key; falls back to Get(key + "_" + index) when no list is loaded.</summary>
        internal static string GetAt(string key, int index)
        {
            var arr = GetList(key);
            if (arr == null || arr.Length == 0)
            {
                return Get(key + "_" + index);
            }
            // Negative indexes clamp to the first item; larger ones wrap, so index 5 on a 3-item
            // list gives item 2.
            if (index < 0)
            {
                index = 0;
            }
            return arr[index % arr.Length];
        }

        private static void Add(CustomLocalization localization, Assembly assembly, string language)
        {
            using (var stream = ModuleResources.Open(assembly, "Translations." + language + ".json"))
            {
                if (stream is null)
                {
                    return;
                }
                string json;
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    json = reader.ReadToEnd();
                }
                var lists = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in ArrayRegex.Matches(json))
                {
                    var key = m.Groups["key"].Value;
                    var items = m.Groups["items"].Value;
                    var list = new List<string>();
                    foreach (Match im in ItemRegex.Matches(items))
                    {
                        // Only escaped quotes and backslashes are unescaped; other JSON escapes
                        // stay as written.
                        var item = im.Groups["item"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                        list.Add(item);
                    }
                    if (list.Count > 0)
                    {
                        lists[key] = list.ToArray();
                        for (var i = 0; i < list.Count; i++)
                        {
                            // Each item is also added as its own token, "$key_0", "$key_1" and so
                            // on, for code that asks by index.
                            var arrayKey = "$" + key + "_" + i;
                            localization?.AddTranslation(ref language, ref arrayKey, list[i]);
                        }
                    }
                }
                // Replaces any earlier lists for this language.
                _listsByLanguage[language] = lists;
                // Arrays are removed before AddJsonFile, which is given the remaining flat
                // key/value JSON.
                var stripped = ArrayRegex.Replace(json, "");
                // Removing the arrays can leave trailing or doubled commas behind.
                stripped = System.Text.RegularExpressions.Regex.Replace(stripped, @",\s*}", "\n}");
                stripped = System.Text.RegularExpressions.Regex.Replace(stripped, @",\s*,", ",");
                localization.AddJsonFile(language, stripped);
            }
        }

        private static readonly Regex ArrayRegex = new Regex(
            "\"(?<key>[^\"]+)\"\\s*:\\s*\\[(?<items>[^\\]]*)\\]\\s*,?",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        // One quoted scalar per match: no \w whitelist; names may use Cyrillic/CJK.
        private static readonly Regex ItemRegex = new Regex(
            "\"(?<item>(?:\\\\.|[^\"\\\\])*)\"", RegexOptions.Singleline);

        private static readonly Dictionary<string, Dictionary<string, string[]>> _listsByLanguage = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);
    }
}
