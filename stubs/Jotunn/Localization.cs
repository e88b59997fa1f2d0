// Stand-in for Jotunn's localization (CustomLocalization, LocalizationManager): json and single translations per language, translated in the game's language (English fallback) and given to its Localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    /// <summary>One mod's translations: language -> token (without "$") -> text.</summary>
    public partial class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Map =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Reads a flat json object {"token": "text", ...}; entries that are not strings are skipped.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(fileContent)) return;
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(fileContent, options))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
                    foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        if (p.Value.ValueKind == JsonValueKind.String) AddTranslation(language, p.Name, p.Value.GetString());
                }
            }
            catch (JsonException ex) { Logger.LogWarning("Could not read " + language + " translations: " + ex.Message); }
        }

        public void AddTranslation(string language, string token, string translation)
        {
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(token) || translation == null) return;
            if (!Map.TryGetValue(language, out var words)) Map[language] = words = new Dictionary<string, string>();
            words[token.TrimStart('$')] = translation;
            LocalizationManager.Instance.Added(language, token.TrimStart('$'), translation);
        }

        public void AddTranslation(ref string language, ref string token, string translation) =>
            AddTranslation(language, token, translation);

        /// <summary>The token's text in the selected language, else in English, else the word as given.</summary>
        public string TryTranslate(string word)
        {
            return TryGet(word, out string text) ? text : word;
        }

        internal bool TryGet(string word, out string text)
        {
            text = null;
            if (string.IsNullOrEmpty(word)) return false;
            string token = word.TrimStart('$');
            return Map.TryGetValue(LocalizationManager.SelectedLanguage, out var words) && words.TryGetValue(token, out text)
                || Map.TryGetValue("English", out words) && words.TryGetValue(token, out text);
        }
    }
}

namespace Jotunn.Managers
{
    public partial class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly Dictionary<Assembly, CustomLocalization> _byAssembly = new Dictionary<Assembly, CustomLocalization>();

        internal static string SelectedLanguage => global::Localization.instance.GetSelectedLanguage();

        /// <summary>The calling mod's own localization, made on first use.</summary>
        public CustomLocalization GetLocalization()
        {
            Assembly asm = Assembly.GetCallingAssembly();
            if (!_byAssembly.TryGetValue(asm, out var loc)) _byAssembly[asm] = loc = new CustomLocalization();
            return loc;
        }

        /// <summary>Translates a "$token" (or a text holding tokens) from the mods' tables, else through the game.</summary>
        public string TryTranslate(string word)
        {
            return Find(word, out string text) ? text : global::Localization.instance.Localize(word);
        }

        /// <summary>A word goes to the game's Localization if it is in the selected language, or in English where the
        /// selected language has none.</summary>
        internal void Added(string language, string token, string text)
        {
            string selected = SelectedLanguage;
            if (string.Equals(language, selected, StringComparison.OrdinalIgnoreCase)
                || language == "English" && !_byAssembly.Values.Any(l => l.Map.TryGetValue(selected, out var words) && words.ContainsKey(token)))
                global::Localization.instance.AddWord(token, text);
        }

        private bool Find(string token, out string word)
        {
            word = null;
            foreach (var loc in _byAssembly.Values)
                if (loc.TryGet(token, out word)) return true;
            return false;
        }
    }
}
