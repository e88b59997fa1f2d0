using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Companions.Localization;

// Translations reach the game through Jotunn's own CustomLocalization, loaded once
// from the embedded English and Spanish json files. String arrays in those files are
// kept aside as phrase lists.
internal static class Tr
{
    private static CustomLocalization _catalog;
    // Phrase lists per language, keyed by entry.
    private static readonly Dictionary<string, Dictionary<string, string[]>> _listsByLanguage
        = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.OrdinalIgnoreCase);

    private static readonly Regex ArrayRegex = new Regex(
        "\"(?<key>[^\"]+)\"\\s*:\\s*\\[(?<items>[^\\]]*)\\]\\s*,?",
        RegexOptions.Compiled | RegexOptions.Singleline);

    private static readonly Regex ItemRegex = new Regex(
        "\"(?<item>(?:\\\\.|[^\"\\\\])*)\"",
        RegexOptions.Compiled);

    internal static void Load()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        _catalog = localization;

        var assembly = typeof(Tr).Assembly;
        Add(localization, assembly, "English");
        Add(localization, assembly, "Spanish");
    }

    internal static string Token(string key)
    {
        return "$mtcompanions_" + key;
    }

    // The localized word for a key, or the key itself when there is no translation -
    // never ""/null.
    internal static string Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }
        string own = _catalog?.TryTranslate(Token(key));
        // A lookup that hands back the token unchanged counts as missing, and the plain key is
        // returned.
        if (!string.IsNullOrEmpty(own) && own != Token(key))
        {
            return own;
        }
        return key;
    }

    // Formatted + translated in one step, for GetHoverText-style composition.
    internal static string Get(string key, params object[] args)
    {
        string text = Get(key);
        try { return string.Format(text, args); }
        catch (FormatException) { return text; /* a placeholder/arg mismatch in a
                                                 translation must never throw into the game */ }
    }

    // The phrase list for a key in the selected language, falling back to English
    // and then Spanish; null when none has it.
    internal static string[] GetList(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        string language = global::Localization.instance != null
            ? global::Localization.instance.GetSelectedLanguage() : null;
        if (string.IsNullOrEmpty(language))
        {
            // With no language selected, the lookup starts from Spanish.
            language = "Spanish";
        }

        string entryKey = key.StartsWith("mtcompanions_")
            ? key : "mtcompanions_" + key;
        if (_listsByLanguage.TryGetValue(language, out var active) && active.TryGetValue(entryKey, out var selected) && selected.Length > 0)
        {
            return selected;
        }

        if (_listsByLanguage.TryGetValue("English", out var english)
            && english.TryGetValue(entryKey, out var englishSet) && englishSet.Length > 0)
        {
            return englishSet;
        }

        if (_listsByLanguage.TryGetValue("Spanish", out var spanish)
            && spanish.TryGetValue(entryKey, out var spanishSet) && spanishSet.Length > 0)
        {
            return spanishSet;
        }

        return null;
    }

    // deterministic translation lookup; caller owns the semantic index.
    internal static string GetAt(string key, int index, params object[] args)
    {
        var versions = GetList(key);
        if (versions == null || versions.Length == 0)
        {
            return Get(key);
        }
        if (index < 0)
        {
            // The negative index is turned positive before the modulo, so -1 picks the same entry
            // as 1.
            index = -index;
        }
        string text = versions[index % versions.Length];
        if (args == null || args.Length == 0)
        {
            return text;
        }
        try { return string.Format(text, args); }
        catch (FormatException) { return text; }
    }

    // A random entry of the phrase list.
    internal static string GetRandom(string key, params object[] args)
    {
        var versions = GetList(key);
        if (versions == null || versions.Length == 0)
        {
            return Get(key);
        }
        // GetAt is handed an index already in range, so that modulo leaves it as is.
        return GetAt(key, UnityEngine.Random.Range(0, versions.Length), args);
    }

    internal static string Localize(string token)
    {
        return global::Localization.instance == null ? token : global::Localization.instance.Localize(token);
    }

    private static void Add(CustomLocalization localization, Assembly assembly,
        string language)
    {
        using (var stream = ModuleResources.Open(assembly, "Translations/" + language + ".json"))
        {
            if (stream == null)
            {
                return;
            }

            string json;
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }

            // Extract and remove all string-array value blocks.
            var lists = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (Match array in ArrayRegex.Matches(json))
            {
                string entryKey = array.Groups["key"].Value;
                string items = array.Groups["items"].Value;
                var versions = new System.Collections.Generic.List<string>();
                MatchCollection values = ItemRegex.Matches(items);
                foreach (Match item in values)
                {
                    // Only escaped quotes and backslashes are undone; other escapes stay as they
                    // are.
                    string value = item.Groups["item"].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                    versions.Add(value);
                }

                if (versions.Count > 0)
                {
                    lists[entryKey] = versions.ToArray();
                }
            }
            _listsByLanguage[language] = lists;

            // Arrays are stripped before the json is handed to Jotunn, and the commas left behind
            // are mended so the flat file still parses.
            string flat = ArrayRegex.Replace(json, "");
            flat = Regex.Replace(flat, @",\s*}", "\n}");
            flat = Regex.Replace(flat, @",\s*,", ",");

            localization.AddJsonFile(language, flat);
        }
    }
}
