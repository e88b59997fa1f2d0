/*
 * Keeps a per-character chronicle of dated events as one text value in the local player's custom
 * data. JournalChronicleService checks that the living, owning local player is asking and builds
 * an entry from the calendar day, a world-qualified event id and the current biome.
 * JournalChronicleStore reads and writes the value under SaveKey and caches the parsed list while
 * the player object and the text stay the same. Writing and reading both go through the
 * JournalChronicleRules parser, so a value that fails to parse is reported but never overwritten.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using JetBrains.Annotations;
using PRIRONOR.Foundation.Public.Journal;
using PRIRONOR.Foundation.Public.World;
using UnityEngine;

namespace PRIRONOR.Journal.Chronicle;

internal static class JournalChronicleRules
{
    /// <summary>
    /// Caps on stored entries and on the whole serialized text; TryAppend refuses to exceed either,
    /// and TryParse rejects text that already does.
    /// </summary>
    internal const int MaximumEntries = 512;
    internal const int MaximumSerializedLength = 131_072;
    private const string Header = "1";
    private const int MaximumArguments = 4;
    private const int MaximumFieldLength = 160;

    /// <summary>
    /// Returns false, leaving updated equal to the input (or empty for null), when the entry is
    /// invalid, the existing text does not parse, its event id is already present, 512 entries
    /// exist, or the result would pass 131,072 characters.
    /// </summary>
    internal static bool TryAppend(
        string serialized,
        JournalChronicleEntry entry,
        out string updated)
    {
        updated = serialized ?? string.Empty;
        if (entry == null || !IsValid(entry)) return false;
        if (!TryParse(serialized, out var existing)) return false;
        for (var index = 0; index < existing.Count; index++)
            if (string.Equals(existing[index].EventId, entry.EventId, StringComparison.Ordinal))
                return false;
        if (existing.Count >= MaximumEntries) return false;
        var row = SerializeEntry(entry);
        // An empty chronicle gets the header line first, so the first append yields "1\n" followed
        // by the row.
        var builder = string.IsNullOrEmpty(serialized)
            ? Header + '\n'
            : serialized + '\n';
        if (builder.Length + row.Length > MaximumSerializedLength) return false;
        updated = builder + row;
        return true;
    }

    /// <summary>
    /// Null or empty text is a valid empty chronicle. One bad row or one repeated event id fails
    /// the whole parse instead of being skipped, so callers get every entry or none.
    /// </summary>
    internal static bool TryParse(
        string serialized,
        out List<JournalChronicleEntry> entries)
    {
        entries = new List<JournalChronicleEntry>();
        if (string.IsNullOrEmpty(serialized)) return true;
        if (serialized.Length > MaximumSerializedLength) return false;
        var rows = serialized.Split('\n');
        if (rows.Length < 1 || !string.Equals(rows[0], Header, StringComparison.Ordinal))
            return false;
        if (rows.Length - 1 > MaximumEntries) return false;
        for (var index = 1; index < rows.Length; index++)
        {
            if (rows[index].Length == 0) continue;
            if (!TryParseEntry(rows[index], out var entry)) return false;
            for (var prior = 0; prior < entries.Count; prior++)
                if (string.Equals(entries[prior].EventId, entry.EventId, StringComparison.Ordinal))
                    return false;
            entries.Add(entry);
        }

        return true;
    }

    /// <summary>
    /// Limits: the day is not negative, the event id and text key are at most 160 characters, the
    /// biome at most 40, and the arguments list is non-null with at most four items.
    /// </summary>
    private static bool IsValid([NotNull] JournalChronicleEntry entry)
    {
        if (entry.WorldDay < 0 ||
            !IsFieldValid(entry.EventId, MaximumFieldLength) ||
            !IsFieldValid(entry.BiomeId, 40) ||
            !IsFieldValid(entry.TextKey, MaximumFieldLength) ||
            entry.Arguments == null ||
            entry.Arguments.Count > MaximumArguments)
            return false;
        for (var index = 0; index < entry.Arguments.Count; index++)
            if (!IsFieldValid(entry.Arguments[index], MaximumFieldLength))
                return false;
        return true;
    }

    private static bool IsFieldValid(string value, int maximumLength)
    {
        return value != null && value.Length <= maximumLength;
    }

    /// <summary>
    /// Produces day|id|biome|key|args with each text field Base64-encoded from UTF-8, so the
    /// separators |, comma and newline cannot appear inside a field; an empty argument list is
    /// written as "-", which Base64 never produces. Example: day 3, id "a", biome "Meadows", key
    /// "k" and no arguments give 3|YQ==|TWVhZG93cw==|aw==|-.
    /// </summary>
    private static string SerializeEntry([NotNull] JournalChronicleEntry entry)
    {
        var builder = new StringBuilder();
        builder
            .Append(entry.WorldDay.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(Encode(entry.EventId)).Append('|')
            .Append(Encode(entry.BiomeId)).Append('|')
            .Append(Encode(entry.TextKey)).Append('|');
        if (entry.Arguments.Count == 0)
        {
            builder.Append('-');
        }
        else
        {
            for (var index = 0; index < entry.Arguments.Count; index++)
            {
                if (index > 0) builder.Append(',');
                builder.Append(Encode(entry.Arguments[index]));
            }
        }

        return builder.ToString();
    }

    private static bool TryParseEntry(string row, out JournalChronicleEntry entry)
    {
        entry = null;
        var fields = row.Split('|');
        if (fields.Length != 5 ||
            !long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture,
                out var worldDay))
            return false;
        if (!TryDecode(fields[1], out var id) ||
            !TryDecode(fields[2], out var biome) ||
            !TryDecode(fields[3], out var textKey))
            return false;
        var encodedArguments = fields[4] == "-" ? new string[0] : fields[4].Split(',');
        if (encodedArguments.Length > MaximumArguments) return false;
        var arguments = new string[encodedArguments.Length];
        for (var index = 0; index < encodedArguments.Length; index++)
            if (!TryDecode(encodedArguments[index], out arguments[index]))
                return false;

        entry = new JournalChronicleEntry(worldDay, id, biome, textKey, arguments);
        // Reapplies the write-time limits, such as the 40-character biome cap, which TryDecode
        // alone does not check.
        return IsValid(entry);
    }

    private static string Encode(string value)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }

    private static bool TryDecode(string value, out string decoded)
    {
        decoded = string.Empty;
        try
        {
            decoded = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            // Caps decoded text at 160 characters; invalid Base64 is caught below and reported as
            // false.
            return decoded.Length <= MaximumFieldLength;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

internal sealed class JournalChronicleService : IJournalChronicleService
{
    private readonly IWorldCalendarService _calendar;
    private readonly JournalChronicleStore _store = new();

    internal JournalChronicleService([CanBeNull] IWorldCalendarService calendar)
    {
        _calendar = calendar;
    }

    /// <summary>
    /// Only the living local player who owns the object and whose id matches characterId can
    /// record. A failed check, a blank id or key, or a missing network or calendar returns false
    /// without touching the save.
    /// </summary>
    public bool Record(long characterId, string eventId, string textKey,
        params string[] arguments)
    {
        var player = Player.m_localPlayer;
        if (player == null ||
            player.IsDead() ||
            !player.IsOwner() ||
            player.GetPlayerID() != characterId ||
            player.m_customData == null ||
            ZNet.instance == null ||
            string.IsNullOrWhiteSpace(eventId) ||
            string.IsNullOrWhiteSpace(textKey) ||
            _calendar == null)
            return false;
        // Prefixing the world UID keeps the same event id distinct across worlds, while TryAppend
        // still rejects a repeat within one world; for example world 42 and id "boss" give
        // "42:boss".
        var worldId = ZNet.instance.GetWorldUID(); var fullId = worldId.ToString(CultureInfo.InvariantCulture) + ":" + eventId;
        var biome = Heightmap.FindBiome(player.transform.position);
        var entry = new JournalChronicleEntry(_calendar.CurrentDate.Day,
            fullId, biome.ToString(), textKey, arguments);
        return _store.Record(player, entry);
    }

    public IReadOnlyList<JournalChronicleEntry> GetEntries(long characterId)
    {
        var player = Player.m_localPlayer;
        return player == null || player.GetPlayerID() != characterId
            ? System.Array.Empty<JournalChronicleEntry>()
            : _store.Get(player);
    }
}

internal sealed class JournalChronicleStore
{
    internal const string SaveKey = "PRIRONOR.Journal.v2.Chronicle";
    private static readonly IReadOnlyList<JournalChronicleEntry> Empty =
        new ReadOnlyCollection<JournalChronicleEntry>(new List<JournalChronicleEntry>());

    /// <summary>
    /// The cache is valid only while the same Player instance holds exactly _cachedSerialized under
    /// SaveKey.
    /// </summary>
    private Player _cachedPlayer;
    private string _cachedSerialized;
    private IReadOnlyList<JournalChronicleEntry> _cachedEntries = Empty;
    /// <summary>
    /// Limits the corrupt-data warning to one report until a successful parse or record resets it.
    /// </summary>
    private bool _corruptDataReported;

    internal IReadOnlyList<JournalChronicleEntry> Get([CanBeNull] Player player)
    {
        if (player == null || player.m_customData == null) return Empty;
        var serialized = player.m_customData.TryGetValue(SaveKey, out var value)
            ? value
            : string.Empty;
        if (ReferenceEquals(player, _cachedPlayer) &&
            string.Equals(serialized, _cachedSerialized, StringComparison.Ordinal))
            return _cachedEntries;
        _cachedPlayer = player;
        _cachedSerialized = serialized;
        // Invalid text is cached as an empty result, so it is not parsed again until the stored
        // value changes, and the value itself stays in place.
        if (!JournalChronicleRules.TryParse(serialized, out var entries))
        {
            _cachedEntries = Empty;
            if (!_corruptDataReported)
            {
                _corruptDataReported = true;
                Debug.LogWarning(
                    "PRIRONOR.Journal chronicle data is invalid; preserved the original save value.");
            }
            return _cachedEntries;
        }

        _corruptDataReported = false;
        _cachedEntries = new ReadOnlyCollection<JournalChronicleEntry>(entries);
        return _cachedEntries;
    }

    internal bool Record([CanBeNull] Player player, [CanBeNull] JournalChronicleEntry entry)
    {
        if (player == null || player.m_customData == null || entry == null) return false;
        // A missing key counts as an empty chronicle; if the stored text is invalid, TryAppend
        // fails and nothing is written.
        if (!JournalChronicleRules.TryAppend(player.m_customData.TryGetValue(SaveKey, out var current) ? current : string.Empty,
                entry, out var updated))
            return false;
        player.m_customData[SaveKey] = updated;
        _cachedPlayer = player;
        _cachedSerialized = updated;
        if (!JournalChronicleRules.TryParse(updated, out var entries)) return false;
        _cachedEntries = new ReadOnlyCollection<JournalChronicleEntry>(entries);
        _corruptDataReported = false;
        return true;
    }
}
