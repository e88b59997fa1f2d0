using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Trade.Localization;

// Tiny wrapper over LocalizationManager so other files don't have to spell the tokens.
internal static class Tr
{
    static CustomLocalization _catalog;

    // Loads the English and Spanish catalogs from the Translations and
    // MarketWindow resources.
    internal static void Load()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        // Kept so Get can translate without going back through the manager each call.
        _catalog = localization;
        var assembly = typeof(Tr).Assembly;
        Add(localization, assembly, "English", "Translations/");
        Add(localization, assembly, "Spanish", "Translations/");
        // Both folders load into the same catalog per language, so a key in both ends up with
        // whichever entry AddJsonFile keeps.
        Add(localization, assembly, "English", "MarketWindow/");
        Add(localization, assembly, "Spanish", "MarketWindow/");
    }

    internal static string Token(string key)
        => "$mttrade_" + key;

    // Resolve a key to its display text from the catalog. When the token has
    // no translation, the key name is returned.
    internal static string Get(string key)
    {
        var token = Token(key);
        var value = _catalog?.TryTranslate(token);
        // Falling back to the bare key keeps untranslated keys readable and shows which one is
        // missing.
        return string.IsNullOrEmpty(value) || value == token ? key : value;
    }

    // An item's display name from the localization manager, otherwise the token.
    internal static string ItemName(string localizationToken)
    {
        if (string.IsNullOrWhiteSpace(localizationToken))
            return string.Empty;
        // Item names use the game's own tokens, so they go through the manager rather than this
        // mod's catalog.
        var value = LocalizationManager.Instance?.TryTranslate(localizationToken);
        return !string.IsNullOrEmpty(value) && value != localizationToken
            ? value
            : localizationToken;
    }

    // Current text with positional arguments, formatted in the current
    // culture (decimal separator, digit grouping).
    internal static string Format(string key, params object[] arguments)
    {
        var text = Get(key);
        try
        {
            // A translation whose placeholders don't match the arguments throws FormatException;
            // the raw text is shown instead of failing.
            return string.Format(CultureInfo.CurrentCulture, text, arguments);
        }
        catch (FormatException)
        {
            return text;
        }
    }

    static void Add(CustomLocalization localization, Assembly assembly, string language,
                    string folder = "Translations/")
    {
        // A missing resource for a language is skipped so the other catalogs still load.
        using var stream = ModuleResources.Open(assembly, folder + language + ".json");
        if (stream == null)
            return;
        using var reader = new StreamReader(stream, Encoding.UTF8);
        localization.AddJsonFile(language, reader.ReadToEnd());
    }
}
