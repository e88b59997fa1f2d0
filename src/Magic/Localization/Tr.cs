/*
 * Loads English and Spanish translation JSON embedded in this assembly into a Jotunn custom
 * localization and resolves keys under the "$mtmagic_" prefix. Get caches each resolved string,
 * and it clears that cache whenever the game's Localization instance or selected language changes.
 * Before Load runs, or when a key has no translation, the bare key is returned. Format runs Get
 * and then string.Format.
 */
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace PRIRONOR.Magic.Localization;

internal static class Tr
{
    private static CustomLocalization _catalog;
    /// <summary>
    /// Ordinal cache of key to text, valid only for the source and language recorded in the two
    /// fields below.
    /// </summary>
    private static readonly Dictionary<string, string> Resolved = new Dictionary<string, string>(StringComparer.Ordinal);
    private static global::Localization _resolvedSource;
    private static string _resolvedLanguage;

    internal static void Load()
    {
        CustomLocalization catalog = LocalizationManager.Instance.GetLocalization();
        _catalog = catalog;
        Resolved.Clear();
        Assembly assembly = typeof(Tr).Assembly;
        Add(catalog, assembly, "English");
        Add(catalog, assembly, "Spanish");
    }

    private static void Add(CustomLocalization localization, Assembly assembly, string language)
    {
        using (Stream stream = ModuleResources.Open(
                   assembly, "Translations/" + language + ".json"))
        {
            // A missing resource skips that language without error, so lookups fall back to the
            // key.
            if (stream == null) return;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                localization.AddJsonFile(language, reader.ReadToEnd());
        }
    }

    internal static string Get(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        global::Localization source = global::Localization.instance;
        string language = source != null ? source.GetSelectedLanguage() : null;
        // Either a new Localization instance or a language switch makes every cached entry stale,
        // so the whole cache is dropped at once.
        if (!ReferenceEquals(source, _resolvedSource) || language != _resolvedLanguage)
        {
            _resolvedSource = source;
            _resolvedLanguage = language;
            Resolved.Clear();
        }
        if (Resolved.TryGetValue(key, out string text)) return text;
        text = Resolve(key);
        Resolved[key] = text;
        return text;
    }

    private static string Resolve(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        string text = _catalog?.TryTranslate("$mtmagic_" + key);
        // An empty or missing translation returns the key itself, e.g. "core_x" rather than
        // "$mtmagic_core_x".
        return string.IsNullOrEmpty(text) ? key : text;
    }

    internal static string Token(string key) => "$mtmagic_" + key;

    internal static string Format(string key, params object[] args)
    {
        string format = Get(key);
        // A template whose placeholders don't fit args makes string.Format throw, and the
        // unformatted template is returned instead.
        try { return string.Format(format, args); }
        catch { return format; }
    }
}
