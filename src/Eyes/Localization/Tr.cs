/*
 * Adds English and Spanish translations from embedded JSON resources to Jotunn's localization, and
 * resolves keys under the "$mteyes_" prefix. It tries the mod's catalog first, then the game's
 * localization, and finally returns the raw key.
 */
using System.IO;
using System.Reflection;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Eyes.Localization;

internal static class Tr
{
    /// <summary>
    /// Set by Load. While it is null, Get goes straight to the game's localization.
    /// </summary>
    private static CustomLocalization? _catalog;

    internal static void Load()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        _catalog = localization;
        Assembly assembly = typeof(Tr).Assembly;
        Add(localization, assembly, "English");
        Add(localization, assembly, "Spanish");
    }

    /// <summary>
    /// For example, "can_only_wear_2_eyes" becomes "$mteyes_can_only_wear_2_eyes".
    /// </summary>
    internal static string Token(string key)
    {
        return "$mteyes_" + key;
    }

    /// <summary>
    /// A result that is empty or identical to the token counts as untranslated. When nothing is
    /// found, the original key is returned, not the token.
    /// </summary>
    internal static string Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }
        string token = key.StartsWith("$mteyes_") ? key : Token(key);
        string? translated = _catalog?.TryTranslate(token);
        if (!string.IsNullOrEmpty(translated) && translated != token)
        {
            return translated;
        }
        if (global::Localization.instance is not null)
        {
            string localized = global::Localization.instance.Localize(token);
            if (!string.IsNullOrEmpty(localized) && localized != token)
            {
                return localized;
            }
        }
        return key;
    }

    /// <summary>
    /// Text starting with "$mteyes_" is passed through whole. Any other "$x" is looked up as
    /// "$mteyes_x" and falls back to "x". Text without "$" is returned unchanged.
    /// </summary>
    internal static string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        return text.StartsWith("$") ? Get(text.StartsWith("$mteyes_") ? text : text.Substring(1)) : text;
    }

    /// <summary>
    /// A language whose resource is missing is skipped silently.
    /// </summary>
    private static void Add(CustomLocalization localization, Assembly assembly, string language)
    {
        using Stream? stream = ModuleResources.Open(assembly, "Translations/" + language + ".json");
        if (stream is null)
        {
            return;
        }
        using var reader = new StreamReader(stream, Encoding.UTF8);
        localization.AddJsonFile(language, reader.ReadToEnd());
    }
}
