/*
 * Get builds the namespaced token and asks the catalog filled by Load. If that fails it asks the
 * game's own Localization, and failing both it returns the key. The formatting overload runs
 * string.Format over that result. Load must run before the catalog is consulted; until then
 * lookups depend on the game's localizer or fall back to the key. Only English and Spanish files
 * are added, and a language whose embedded file is missing is skipped without error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.SevenPowers.Localization
{
    // User-facing texts, indexed by language. Every sentence lives in Translations/<Language>.json,
    // embedded in the plugin, and is reached through this accessor. Tokens are namespaced; when a
    // lookup fails the plain key is returned instead of the raw token.
    internal static class Tr
    {
        /// <summary>
        /// For example, Token("monument_name") yields "$mtsevenpowers_monument_name".
        /// </summary>
        private const string Prefix = "$mtsevenpowers_";
        private static CustomLocalization _catalog;

        internal static void Load()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            Assembly assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
        }

        internal static string Token(string key)
        {
            return Prefix + key;
        }

        internal static string Get(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            string token = Token(key);
            string found = _catalog?.TryTranslate(token);
            // An empty result, or one that equals the token unchanged, counts as a miss, and the
            // game's localizer gets a second try.
            if (string.IsNullOrEmpty(found) || found == token)
            {
                found = global::Localization.instance != null ? global::Localization.instance.Localize(token) : null;
            }
            if (!string.IsNullOrEmpty(found) && found != token)
            {
                return found;
            }
            // When both lookups miss, the window shows "monument_name" instead of the full token.
            return key;
        }

        // The game's localized label for the use key, or "E" before localization is ready.
        internal static string UseKey()
        {
            return global::Localization.instance != null ? global::Localization.instance.Localize("$KEY_Use") : "E";
        }

        internal static string Get(string key, params object[] args)
        {
            string template = Get(key);
            try
            {
                // Invariant culture keeps number formatting the same in every language. Bad
                // placeholders or too few arguments throw FormatException, and the unformatted
                // template is shown instead.
                return string.Format(CultureInfo.InvariantCulture, template, args);
            }
            catch (FormatException)
            {
                return template;
            }
        }

        private static void Add(CustomLocalization localization, Assembly assembly, string language)
        {
            // The path is resolved inside the plugin assembly, for example
            // "Translations/Spanish.json". A null stream means that language is skipped.
            using (Stream stream = ModuleResources.Open(assembly, "Translations/" + language + ".json"))
            {
                if (stream == null)
                {
                    return;
                }
                using (var sr = new StreamReader(stream, Encoding.UTF8))
                {
                    // The whole file is read as UTF-8 text and added under the language name
                    // passed in.
                    localization.AddJsonFile(language, sr.ReadToEnd());
                }
            }
        }
    }
}
