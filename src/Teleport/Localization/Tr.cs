/*
 * Wraps Jotunn localization for the mod. Load must run first: it fetches the mod's localization
 * and adds the embedded English and Spanish JSON files. Token prefixes keys with "$mttele_", Get
 * translates them with optional formatting, and Biome translates biome names through the game's
 * "$biome_" tokens.
 */
using System.IO;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Teleport.Localization
{
    internal static class Tr
    {
        private static CustomLocalization _catalog;

        internal static void Load()
        {
            // Until this runs _catalog is null and Get returns keys untranslated.
            _catalog = LocalizationManager.Instance.GetLocalization();
            Add("English");
            Add("Spanish");
        }

        private static void Add(string language)
        {
            using Stream stream = ModuleResources.Open(typeof(Tr).Assembly, "Translations/" + language + ".json");
            using StreamReader reader = new StreamReader(stream);
            _catalog.AddJsonFile(language, reader.ReadToEnd());
        }

        internal static string Token(string key)
        {
            // For example "tele_pergamino" becomes "$mttele_tele_pergamino".
            return "$mttele_" + key;
        }

        internal static string Get(string key)
        {
            // Falls back to the bare key when the catalog is missing or TryTranslate yields null.
            return _catalog?.TryTranslate(Token(key)) ?? key;
        }

        internal static string Get(string key, params object[] values)
        {
            return string.Format(Get(key), values);
        }

        internal static string Biome(Heightmap.Biome biome)
        {
            // Heightmap.Biome.Meadows gives "$biome_meadows"; without a localization manager the
            // enum name is returned.
            string key = "$biome_" + biome.ToString().ToLowerInvariant();
            return LocalizationManager.Instance?.TryTranslate(key) ?? biome.ToString();
        }
    }
}
