/*
 * Resolves display text for settings from per-language JSON resources. Lookup ids are built by
 * prefix: "@" plus guid for modules, "#" plus section for sections, "section|key" for names and
 * "section|key|desc" for help. Find tries the selected language, then English, and returns null so
 * the caller's fallback is used. Load parses each language file once and caches the resulting
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PRIRONOR.Journal.UI
{
    internal static class JournalSettingsText
    {
        internal static string Module(string guid, string fallback) { return Find("@" + guid) ?? fallback; }
        internal static string Section(string section, string fallback) { return Find("#" + section) ?? fallback; }
        internal static string Name(string section, string key, string fallback) { return Find(section + "|" + key) ?? fallback; }
        internal static string Help(string section, string key, string fallback) { return Find(section + "|" + key + "|desc") ?? fallback; }

        private static string Find(string id)
        {
            string text;
            // When no Localization instance exists, the lookup uses English. An empty value counts
            // as missing, so it falls through to English.
            if (Load(global::Localization.instance != null ? global::Localization.instance.GetSelectedLanguage() : "English").TryGetValue(id, out text)
                && !string.IsNullOrEmpty(text)) return text;
            return Load("English").TryGetValue(id, out text) && !string.IsNullOrEmpty(text) ? text : null;
        }

        private static Dictionary<string, string> Load(string language)
        {
            if (string.IsNullOrEmpty(language)) language = "English";
            Dictionary<string, string> table;
            if (Languages.TryGetValue(language, out table)) return table;
            table = new Dictionary<string, string>(StringComparer.Ordinal);
            // A missing resource leaves an empty table that is still cached, so that language is
            // not reopened on later lookups.
            using (Stream stream = ModuleResources.Open(typeof(JournalSettingsText).Assembly, "SettingsText/" + language + ".json"))
            if (stream != null)
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                foreach (Match pair in Pair.Matches(reader.ReadToEnd()))
                    table[Unescape(pair.Groups[1].Value)] = Unescape(pair.Groups[2].Value);
            Languages[language] = table;
            return table;
        }

        private static string Unescape(string text)
        {
            // Only \n, \" and \\ escapes are turned back into characters; other backslash
            // sequences stay as written.
            return text.IndexOf('\\') < 0
                ? text
                : text.Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }

        private static readonly Regex Pair = new Regex("\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);
        /// <summary>
        /// Language names are matched ignoring case, so "english" and "English" share one cache
        /// entry.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    }
}
