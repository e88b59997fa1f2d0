/*
 * Resolves text keys for gameplay labels. Load registers the embedded English and Spanish JSON
 * files with the shared localization catalog and also parses the Spanish file into a local
 * fallback table. Get caches each result for the active localization instance and language.
 * Resolve tries the catalog first, then the fallback table, and finally makes a readable string
 * from the key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Weapons.Localization
{
    /// <summary>Catalog-backed text for active gameplay labels on every client.</summary>
    internal static class Tr
    {
        /// <summary>
        /// Cache of resolved text per key, valid only for the current localization instance and
        /// language. It also keeps the readable forms made from keys.
        /// </summary>
        private static readonly Dictionary<string, string> Resolved =
            new Dictionary<string, string>(StringComparer.Ordinal);
        private static CustomLocalization _catalog;
        /// <summary>
        /// Maps keys to text taken from the embedded Spanish file, with case ignored. It is used
        /// when the catalog lookup yields nothing.
        /// </summary>
        private static readonly Dictionary<string, string> _fallback =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static global::Localization _resolvedSource;
        private static string _resolvedLanguage;

        /// <summary>
        /// Must run before Get can return catalog or fallback text. Until then every key resolves
        /// to its readable form.
        /// </summary>
        internal static void Load()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            Resolved.Clear();
            Assembly assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
            LoadFallback(assembly);
        }

        private static void Add(
            CustomLocalization localization,
            Assembly assembly,
            string language)
        {
            // A missing resource is skipped without error, so that language is simply not
            // registered.
            using (Stream stream = ModuleResources.Open(assembly, "Translations/" + language + ".json"))
            {
                if (stream == null) return;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    localization.AddJsonFile(language, reader.ReadToEnd());
            }
        }
        private static void LoadFallback(Assembly assembly)
        {
            using (Stream stream = ModuleResources.Open(assembly, "Translations/Spanish.json"))
            {
                if (stream == null) return;
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    // The pattern takes each quoted key with a quoted value that contains no
                    // quote. Only backslash-n sequences are turned into newlines.
                    MatchCollection fields = new Regex("\"([^\"]+)\"\\s*:\\s*\"([^\"]*)\"")
                        .Matches(json);
                    foreach (Match field in fields)
                    {
                        if (field.Groups.Count >= 3)
                            _fallback[field.Groups[1].Value] = field.Groups[2].Value.Replace("\\n", "\n");
                    }
                }
            }
        }

        internal static string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            global::Localization localization = global::Localization.instance;
            string language = localization?.GetSelectedLanguage();
            // A different localization instance or selected language clears the cache, so every
            // key resolves again.
            if (!ReferenceEquals(localization, _resolvedSource) || language != _resolvedLanguage)
            {
                _resolvedSource = localization;
                _resolvedLanguage = language;
                Resolved.Clear();
            }
            string cached;
            if (Resolved.TryGetValue(key, out cached)) return cached;
            cached = Resolve(key);
            Resolved[key] = cached;
            return cached;
        }

        private static string Resolve(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            // Catalog entries are looked up under the mtsword_ prefix with a leading dollar sign.
            string token = "mtsword_" + key;
            if (_catalog != null)
            {
                string translated = _catalog.TryTranslate("$" + token);
                // An empty result, a result starting with a bracket, or the token returned
                // unchanged all count as untranslated.
                if (!string.IsNullOrEmpty(translated) && !translated.StartsWith("[")
                    && translated != "$" + token)
                    return translated;
            }
            string resource;
            // The fallback table is tried with the prefixed token first, then with the bare key.
            if (_fallback.TryGetValue(token, out resource)) return resource;
            if (_fallback.TryGetValue(key, out resource)) return resource;
            // As a last resort, the 12-character espada_tech_ prefix is removed and underscores
            // become spaces, so espada_tech_iron_wall reads iron wall. This result is cached like
            // any other.
            string readable = key;
            if (readable.StartsWith("espada_tech_")) readable = readable.Substring(12);
            return readable.Replace('_', ' ');
        }
    }
}
