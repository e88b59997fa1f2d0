/*
 * Loads the mod's English and Spanish translation JSON from assembly resources into a Jotunn
 * localization and looks keys up under a "$mttouki_" prefix. Load must run before Value can
 * translate; until then, and for any key without an entry, Value falls back to the bare key.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Touki.Localization
{
    public static class Tr
    {
        private static CustomLocalization _catalog;

        public static void Load()
        {
            var localization = LocalizationManager.Instance.GetLocalization();
            _catalog = localization;
            var assembly = typeof(Tr).Assembly;
            Add(localization, assembly, "English");
            Add(localization, assembly, "Spanish");
        }

        public static string Value(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            var token = "$mttouki_" + key;
            var translated = _catalog?.TryTranslate(token);
            // An unchanged result means no entry matched the token, so the readable key is shown
            // instead of the raw "$mttouki_" token.
            return string.IsNullOrEmpty(translated) || translated == token ? key : translated;
        }

        public static string Token(string key)
        {
            return "$mttouki_" + key;
        }

        private static void Add(CustomLocalization localization, Assembly assembly, string language)
        {
            using var stream = ModuleResources.Open(assembly, "Translations/" + language + ".json");
            // A missing resource skips that language without error.
            if (stream is null) return;
            using var reader = new StreamReader(stream, Encoding.UTF8);
            localization.AddJsonFile(language, reader.ReadToEnd());
        }
    }
}
