/*
 * Stores weapon and sword mastery progress in a player's string dictionary as invariant-culture
 * integers, and caches it in memory. MasteryLadderData holds shared helpers for trial counts,
 * first kills, granted ranks, and a one-time migration guarded by a marker key. That migration
 * calls the weapon and sword data classes, which rewrite old experience in place and may record a
 * granted rank. Both store classes load everything from player.m_customData once, in their
 * constructors. After that they write back only through Award or RecordTrial, and only for the
 * owning player. Rank is recomputed on each call from experience, the current world gates, trial
 * state and granted rank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Weapons.Progression;

namespace PRIRONOR.Weapons.Persistence;

internal static class MasteryLadderData
{
    internal const string MigrationKey = "PRIRONOR.Sword.Ladder.v3";
    private const string TrollSuffix = "Troll", SeekerSuffix = "Seeker", BossSuffix = "Boss";
    internal const string FirstKillPrefix = "PRIRONOR.Sword.FirstKill.";

    internal static bool MigrateLegacy(IDictionary<string, string> data)
    {
        // First use of the rebalanced table must not erase earned rank/XP.  Once
        // migrated, the explicit marker protects genuine respecs afterwards.
        if (data == null || data.ContainsKey(MigrationKey)) return false;
        // Both migrations read and overwrite the same XP keys, so a second run would feed
        // already-migrated values back through MigrateExperience; the marker written below is what
        // stops that.
        WeaponMasteryData.MigrateLegacy(data);
        SwordProgressData.MigrateLegacy(data);
        data[MigrationKey] = "1";
        return true;
    }
    /// <summary>
    /// Missing or unparsable counts read as 0, and the boss trial counts as done once its stored
    /// count is above zero.
    /// </summary>
    internal static MasteryTrialState LoadTrials(IDictionary<string, string> data, string prefix)
        => new(ReadCount(data, prefix + TrollSuffix), ReadCount(data, prefix + SeekerSuffix),
            ReadCount(data, prefix + BossSuffix) > 0);
    internal static bool RecordTrial(IDictionary<string, string> data, string prefix, MasteryTrial trial)
    {
        if (data == null || trial == MasteryTrial.None) return false;
        // Any trial other than Seeker or Troll, including values beyond the named ones, is counted
        // under the Boss suffix.
        string suffix = trial == MasteryTrial.Seeker ? SeekerSuffix : trial == MasteryTrial.Troll ? TrollSuffix : BossSuffix;
        string key = prefix + suffix;
        // Troll and Seeker stop at 3 and Boss at 1: a stored "2" for Troll becomes "3", while a
        // stored "3" returns false and is left unchanged.
        int required = trial == MasteryTrial.Boss ? 1 : 3;
        int current = ReadCount(data, key); if (current >= required) return false;
        data[key] = (current + 1).ToString(CultureInfo.InvariantCulture); return true;
    }
    /// <summary>
    /// Returns true only the first time a given prefab name is recorded; the stored "1" is just a
    /// presence marker.
    /// </summary>
    internal static bool RecordFirstKill(IDictionary<string, string> data, string prefabName)
    {
        if (data == null || string.IsNullOrEmpty(prefabName)) return false;
        string key = FirstKillPrefix + prefabName; if (data.ContainsKey(key)) return false;
        data[key] = "1"; return true;
    }
    internal static int LoadGranted(IDictionary<string, string> data, string key)
        => MasteryLadderRules.Clamp(ReadCount(data, key));
    /// <summary>
    /// Granted rank only ever rises: if 4 is stored, writing 2 is ignored, and writing 6 is first
    /// passed through MasteryLadderRules.Clamp.
    /// </summary>
    internal static void WriteGranted(IDictionary<string, string> data, string key, int rank)
    {
        if (data == null) return; int clamped = MasteryLadderRules.Clamp(rank);
        if (clamped <= LoadGranted(data, key)) return;
        data[key] = clamped.ToString(CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// A null dictionary, a missing key or unparsable text all give 0, and negative counts such as
    /// "-5" are raised to 0.
    /// </summary>
    private static int ReadCount(IDictionary<string, string> data, string key)
        => data != null && data.TryGetValue(key, out string text) &&
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? Math.Max(0, count) : 0;
}

/// <summary>
/// Keys are built from the prefix and the name at the kind's numeric value. Names must therefore
/// stay in WeaponMasteryKind order; for example, kind 6 uses
/// "PRIRONOR.Sword.WeaponMastery.v2.Fists.XP".
/// </summary>
internal static class WeaponMasteryData
{
    private const string Prefix = "PRIRONOR.Sword.WeaponMastery.v2.";
    private static readonly string[] Names = { "Spears", "Clubs", "Axes", "Knives", "Polearms", "Bows", "Fists" };
    /// <summary>
    /// Sizes every per-kind array in WeaponMasteryStore, so adding a name adds a slot there too.
    /// </summary>
    internal static int Count => Names.Length;

    internal static int Load(IDictionary<string, string> data, WeaponMasteryKind kind)
    {
        if (data == null || !data.TryGetValue(Key(kind), out string text) ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return 0;
        // Stored experience is clamped into 0 to MaximumExperience(kind), so an out-of-range saved
        // value never reaches the store.
        return Math.Max(0, Math.Min(WeaponMasteryRules.MaximumExperience(kind), value));
    }
    internal static void Write(IDictionary<string, string> data, WeaponMasteryKind kind, int experience)
    {
        if (data == null) return; int bounded = Math.Max(0, Math.Min(WeaponMasteryRules.MaximumExperience(kind), experience));
        string key = Key(kind), text = bounded.ToString(CultureInfo.InvariantCulture);
        // The assignment is skipped when the stored text already matches, so an unchanged value
        // leaves the dictionary untouched.
        if (!data.TryGetValue(key, out string current) || !string.Equals(current, text, StringComparison.Ordinal)) data[key] = text;
    }
    /// <summary>
    /// Kinds with no parsable XP entry are skipped. Legacy values go unclamped into
    /// MigrateExperience together with that kind's legacy thresholds.
    /// </summary>
    internal static void MigrateLegacy(IDictionary<string, string> data)
    {
        if (data == null) return;
        for (int index = 0; index < Names.Length; index++)
        {
            WeaponMasteryKind kind = (WeaponMasteryKind)index;
            if (!data.TryGetValue(Key(kind), out string text) ||
                !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int legacy)) continue;
            int migrated = MasteryLadderRules.MigrateExperience(legacy, WeaponMasteryRules.LegacyThresholds(kind), out int granted);
            Write(data, kind, migrated);
            // Nothing is written when granted is 0, and WriteGranted keeps whichever granted rank
            // is higher.
            if (granted > 0) MasteryLadderData.WriteGranted(data, GrantedKey(kind), granted);
        }
    }
    internal static string TrialPrefix(WeaponMasteryKind kind) => Prefix + Name(kind) + ".Trial.";
    internal static string GrantedKey(WeaponMasteryKind kind) => Prefix + Name(kind) + ".Granted";
    private static string Key(WeaponMasteryKind kind) => Prefix + Name(kind) + ".XP";
    private static string Name(WeaponMasteryKind kind)
    {
        int index = (int)kind;
        // Every key helper goes through here, so an undefined kind throws instead of producing a
        // stray key.
        if (index < 0 || index >= Names.Length) throw new ArgumentOutOfRangeException(nameof(kind));
        return Names[index];
    }
}

/// <summary>
/// Holds one slot per mastery kind, indexed by the kind's numeric value. The dictionary is read
/// only in the constructor, so later outside edits to m_customData are not seen.
/// </summary>
internal sealed class WeaponMasteryStore
{
    private readonly Player _player;
    private readonly int[] _experience = new int[WeaponMasteryData.Count];
    private readonly MasteryTrialState[] _trials = new MasteryTrialState[WeaponMasteryData.Count];
    private readonly int[] _granted = new int[WeaponMasteryData.Count];

    internal WeaponMasteryStore(Player player)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        for (int index = 0; index < _experience.Length; index++)
        {
            WeaponMasteryKind kind = (WeaponMasteryKind)index;
            _experience[index] = WeaponMasteryData.Load(player.m_customData, kind);
            _trials[index] = MasteryLadderData.LoadTrials(player.m_customData, WeaponMasteryData.TrialPrefix(kind));
            _granted[index] = MasteryLadderData.LoadGranted(player.m_customData, WeaponMasteryData.GrantedKey(kind));
        }
    }
    internal int Experience(WeaponMasteryKind kind) => _experience[Index(kind)];
    internal MasteryTrialState Trials(WeaponMasteryKind kind) => _trials[Index(kind)];
    internal int Rank(WeaponMasteryKind kind)
    {
        int index = Index(kind);
        // The world gates are read on every call, so the rank can change while experience stays
        // the same.
        return MasteryLadderRules.GatedRank(_experience[index], GameAccess.MasteryWorldGates.Current, _trials[index], _granted[index]);
    }
    internal int Award(WeaponMasteryKind kind, int amount)
    {
        // Non-owners and non-positive amounts award nothing and write nothing.
        if (_player == null || !_player.IsOwner() || amount <= 0) return 0;
        int index = Index(kind), original = _experience[index];
        _experience[index] = WeaponMasteryRules.Add(kind, original, amount);
        // The returned gain is the actual change made by WeaponMasteryRules.Add, which may be less
        // than amount; when there is no change, nothing is persisted.
        if (original == _experience[index]) return 0;
        WeaponMasteryData.Write(_player.m_customData, kind, _experience[index]);
        return _experience[index] - original;
    }
    internal bool RecordTrial(WeaponMasteryKind kind, MasteryTrial trial)
    {
        if (_player == null || !_player.IsOwner()) return false;
        int index = Index(kind);
        string prefix = WeaponMasteryData.TrialPrefix(kind);
        if (!MasteryLadderData.RecordTrial(_player.m_customData, prefix, trial)) return false;
        // Trial state is reloaded from the dictionary after a successful record so the cache
        // matches the stored counts.
        _trials[index] = MasteryLadderData.LoadTrials(_player.m_customData, prefix); return true;
    }
    private static int Index(WeaponMasteryKind kind)
    {
        int index = (int)kind;
        if (index < 0 || index >= WeaponMasteryData.Count) throw new ArgumentOutOfRangeException(nameof(kind));
        return index;
    }
}

/// <summary>
/// The experience keys, rank keys and style names are index-aligned by SwordStyle value, and Index
/// checks against ExperienceKeys, so all three must keep the same order and length.
/// </summary>
internal static class SwordProgressData
{
    private static readonly string[] ExperienceKeys = { "PRIRONOR.Sword.XP.Sword", "PRIRONOR.Sword.XP.Water", "PRIRONOR.Sword.XP.North" };
    private static readonly string[] RankKeys = { "PRIRONOR.Sword.Rank.Sword", "PRIRONOR.Sword.Rank.Water", "PRIRONOR.Sword.Rank.North" };
    internal const string TrialPrefix = "PRIRONOR.Sword.Trial.Sword.";
    private const string GrantedPrefix = "PRIRONOR.Sword.Granted.";
    private static readonly string[] StyleNames = { "Sword", "Water", "North" };

    internal static int Load(IDictionary<string, string> data, SwordStyle style)
    {
        int index = Index(style);
        // TryRead sets the value to 0 before parsing, so a missing or unparsable key loads as 0.
        TryRead(data, ExperienceKeys[index], SwordMasteryRules.MaximumExperience, out int experience); return experience;
    }
    internal static void Write(IDictionary<string, string> data, SwordStyle style, int experience)
    {
        int bounded = Math.Max(0, Math.Min(SwordMasteryRules.MaximumExperience, experience)), index = Index(style);
        // Each write also stores a rank key computed from the bounded experience, keeping the two
        // keys consistent.
        SetIfChanged(data, ExperienceKeys[index], bounded); SetIfChanged(data, RankKeys[index], SwordMasteryRules.Rank(bounded));
    }
    internal static void MigrateLegacy(IDictionary<string, string> data)
    {
        if (data == null) return;
        for (int index = 0; index < ExperienceKeys.Length; index++)
            if (TryRead(data, ExperienceKeys[index], int.MaxValue, out int legacy))
            {
                // TryRead used int.MaxValue as its cap, so legacy experience above today's maximum
                // reaches the migration intact; only negative values were raised to 0.
                int migrated = MasteryLadderRules.MigrateExperience(legacy, MasteryLadderRules.LegacyMeleeThresholds, out int granted);
                // Write clamps the migrated experience again and rewrites the matching rank key.
                Write(data, (SwordStyle)index, migrated);
                if (granted > 0) MasteryLadderData.WriteGranted(data, GrantedKey((SwordStyle)index), granted);
            }
    }
    internal static string GrantedKey(SwordStyle style) => GrantedPrefix + StyleNames[Index(style)];
    private static bool TryRead(IDictionary<string, string> data, string key, int maximum, out int value)
    {
        value = 0;
        if (!data.TryGetValue(key, out string text) ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)) return false;
        value = Math.Max(0, Math.Min(maximum, parsed));
        return true;
    }
    private static void SetIfChanged(IDictionary<string, string> data, string key, int value)
    {
        string text = value.ToString(CultureInfo.InvariantCulture);
        // The comparison is ordinal string equality, so "5" and "05" count as different and the
        // key is rewritten.
        if (!data.TryGetValue(key, out string current) || current != text) data[key] = text;
    }
    private static int Index(SwordStyle style)
    {
        int index = (int)style;
        if (index < 0 || index >= ExperienceKeys.Length) throw new ArgumentOutOfRangeException(nameof(style));
        return index;
    }
}

/// <summary>
/// The three sword styles each keep their own experience and granted rank but share one trial state
/// under a single TrialPrefix.
/// </summary>
internal sealed class SwordProgressStore
{
    private readonly Player _player;
    private readonly int[] _experience = new int[3];
    private readonly int[] _granted = new int[3];
    private MasteryTrialState _trials;
    // Convenience API for the default sword style.
    internal int Experience => ExperienceFor(SwordStyle.Sword);
    internal int Rank => RankFor(SwordStyle.Sword);
    internal int ExperienceFor(SwordStyle style) => _experience[Index(style)];
    internal MasteryTrialState Trials => _trials;
    internal int RankFor(SwordStyle style)
    { int index = Index(style); return MasteryLadderRules.GatedRank(_experience[index], GameAccess.MasteryWorldGates.Current, _trials, _granted[index]); }

    internal SwordProgressStore(Player player)
    {
        _player = player ?? throw new ArgumentNullException(nameof(player));
        for (int index = 0; index < _experience.Length; index++)
        {
            _experience[index] = SwordProgressData.Load(player.m_customData, (SwordStyle)index);
            _granted[index] = MasteryLadderData.LoadGranted(player.m_customData, SwordProgressData.GrantedKey((SwordStyle)index));
        }
        _trials = MasteryLadderData.LoadTrials(player.m_customData, SwordProgressData.TrialPrefix);
    }

    /// <summary>
    /// Follows the same owner-only, write-on-change rules as WeaponMasteryStore.Award, and returns
    /// the actual gain.
    /// </summary>
    internal int Award(SwordStyle style, int amount)
    {
        if (_player == null || !_player.IsOwner() || amount <= 0) return 0;
        int index = Index(style), original = _experience[index];
        _experience[index] = SwordMasteryRules.Add(original, amount);
        if (original == _experience[index]) return 0;
        SwordProgressData.Write(_player.m_customData, style, _experience[index]);
        return _experience[index] - original;
    }
    internal bool RecordTrial(MasteryTrial trial)
    {
        if (_player == null || !_player.IsOwner()) return false;
        if (!MasteryLadderData.RecordTrial(_player.m_customData, SwordProgressData.TrialPrefix, trial)) return false;
        // The shared trial state is reloaded so every style's RankFor sees the new count.
        _trials = MasteryLadderData.LoadTrials(_player.m_customData, SwordProgressData.TrialPrefix); return true;
    }
    private static int Index(SwordStyle style)
    {
        int index = (int)style;
        // The hard-coded 3 must match the array sizes above and the entries in SwordProgressData.
        if (index < 0 || index >= 3) throw new ArgumentOutOfRangeException(nameof(style));
        return index;
    }
}
