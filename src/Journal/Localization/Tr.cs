/*
 * Turns translation keys into display strings, using a cache for the current language. Load adds
 * the embedded English and Spanish JSON files to the Jotunn localization and also reads English
 * into a case-insensitive fallback table. Get clears the cache whenever the game's Localization
 * instance or selected language changes, then resolves and caches each key. Resolve tries the key,
 * with and without the module prefixes, first through the game localization, then through the
 * catalog, then through the fallback table, then against four hard-coded keys. As a last resort it
 * turns the key itself into readable words.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Jotunn.Entities;
using Jotunn.Managers;

namespace PRIRONOR.Journal.Localization;

internal static class Tr
{
    /// <summary>
    /// Cache lookups are case-sensitive, while the fallback table ignores case.
    /// </summary>
    private static readonly Dictionary<string, string> Resolved =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly Dictionary<string, string> _fallback =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private static CustomLocalization _catalog;
    private static global::Localization _resolvedSource;
    private static string _resolvedLanguage;

    internal static void Load()
    {
        var localization = LocalizationManager.Instance.GetLocalization();
        _catalog = localization;
        Resolved.Clear();
        var assembly = typeof(Tr).Assembly;
        Add(localization, assembly, "English");
        Add(localization, assembly, "Spanish");
        LoadFallback(assembly);
    }

    private static void Add(CustomLocalization localization, Assembly assembly, string language)
    {
        // A missing embedded file means that language is skipped without an error.
        using var stream = ModuleResources.Open(assembly, "Translations/" + language + ".json");
        if (stream is null)
        {
            return;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        localization.AddJsonFile(language, reader.ReadToEnd());
    }

    private static void LoadFallback(Assembly assembly)
    {
        using var stream = ModuleResources.Open(assembly, "Translations/English.json");
        if (stream is null)
        {
            return;
        }

        using var reader = new StreamReader(stream, Encoding.UTF8);
        var text = reader.ReadToEnd();
        // The pairs are read with a regex instead of a JSON parser, and only "\n" escapes are
        // turned into real newlines.
        foreach (Match match in new Regex("\"([^\"]+)\"\\s*:\\s*\"([^\"]*)\"").Matches(text))
        {
            if (match.Groups.Count < 3)
            {
                continue;
            }

            _fallback[match.Groups[1].Value] = match.Groups[2].Value.Replace("\\n", "\n");
        }
    }

    internal static string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        var localization = global::Localization.instance;
        var language = localization?.GetSelectedLanguage();
        // The cache holds strings for a single Localization instance and language. A change of
        // either one empties it.
        if (!ReferenceEquals(localization, _resolvedSource) || language != _resolvedLanguage)
        {
            _resolvedSource = localization;
            _resolvedLanguage = language;
            Resolved.Clear();
        }

        if (Resolved.TryGetValue(key, out var cached))
        {
            return cached;
        }

        cached = Resolve(key);
        Resolved[key] = cached;
        return cached;
    }

    private static string Resolve(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        var localization = _catalog ?? LocalizationManager.Instance?.GetLocalization();
        if (localization is not null)
        {
            // The bare key is tried first, with a "$" added if it lacks one, then each module
            // prefix in turn.
            var keys = new[]
            {
                key.StartsWith("$") ? key : "$" + key,
                "$mtjournal_" + key,
                "$mtsword_" + key,
                "$mtmagic_" + key,
                "$mttouki_" + key,
            };
            foreach (var candidate in keys)
            {
                var value = global::Localization.instance?.Localize(candidate);
                // An empty result, one equal to the candidate or one starting with "[" counts as
                // unresolved, and the catalog is asked instead.
                if (string.IsNullOrEmpty(value) || value == candidate || value.StartsWith("[", StringComparison.Ordinal))
                {
                    value = localization.TryTranslate(candidate);
                }

                if (!string.IsNullOrEmpty(value) && value != candidate &&
                    !value.StartsWith("["))
                {
                    return value;
                }
            }
        }

        // The fallback table is keyed without "$", so a leading "$" is removed before the first
        // lookup.
        if (_fallback.TryGetValue(key.TrimStart('$'), out var raw))
        {
            return raw;
        }

        if (_fallback.TryGetValue("mtjournal_" + key, out var journal))
        {
            return journal;
        }

        if (_fallback.TryGetValue("mtsword_" + key, out var sword))
        {
            return sword;
        }

        if (_fallback.TryGetValue("mtmagic_" + key, out var magic))
        {
            return magic;
        }

        if (_fallback.TryGetValue("mttouki_" + key, out var touki))
        {
            return touki;
        }

        // These four keys return fixed literals when neither localization nor the fallback table
        // has them.
        if (key == "journal_pack_active_badge")
        {
            return "[ ACTIVO EN COMBATE ]";
        }

        if (key == "journal_slot_empty")
        {
            return "[ Vacía ]";
        }

        if (key == "journal_pack_select")
        {
            return "Pack {0}";
        }

        if (key == "journal_pack_activate_btn")
        {
            return "Activar este Pack";
        }

        // Removes "$", then each of the mtjournal_, mtsword_, mtmagic_ and espada_tech_ prefixes
        // in that order, and turns underscores into spaces. For example, "mtsword_espada_tech_x_y"
        // becomes "x y". The mttouki_ prefix is not removed.
        var readable = key.TrimStart('$');
        if (readable.StartsWith("mtjournal_"))
        {
            readable = readable.Substring(10);
        }
        if (readable.StartsWith("mtsword_"))
        {
            readable = readable.Substring(8);
        }
        if (readable.StartsWith("mtmagic_"))
        {
            readable = readable.Substring(8);
        }
        if (readable.StartsWith("espada_tech_"))
        {
            readable = readable.Substring(12);
        }

        return readable.Replace('_', ' ');
    }
}
