/*
 * Counts trial completions for each magic school in a string dictionary, keyed by the prefix,
 * school and trial names, and records first victories for each school and prefab name. Load
 * returns the troll and seeker counts and whether the boss trial has been done.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Persistence {
/// <summary>Save-owned trial evidence; ZDO never owns progression state.</summary>
public static class MagicTrialStore {
    private const string TrialPrefix = "MT.Magic.v2.Trial.";
    private const string FirstVictoryPrefix = "MT.Magic.v2.FirstVictory.";

    public static MagicSchoolTrials Load(IDictionary<string, string> data, MagicSchool school) {
        return new MagicSchoolTrials(
            Read(data, Key(school, MagicTrial.Troll)),
            Read(data, Key(school, MagicTrial.Seeker)),
            Read(data, Key(school, MagicTrial.Boss)) > 0);
    }

    public static bool Record(
        IDictionary<string, string> data,
        MagicSchool school,
        MagicTrial trial) {
        if (data == null || trial == MagicTrial.None) return false;
        string key = Key(school, trial);
        // Boss counts once; every other trial stops counting at three, so a fourth troll record
        // returns false and leaves 3 stored.
        int required = trial == MagicTrial.Boss
            ? 1
            : 3;
        int current = Read(data, key);
        if (current >= required) return false;
        data[key] = (current + 1).ToString(CultureInfo.InvariantCulture);
        return true;
    }

    public static bool RecordFirstVictory(
        IDictionary<string, string> data, MagicSchool school, string prefabName) {
        if (data == null || string.IsNullOrEmpty(prefabName)) return false;
        string key = FirstVictoryPrefix + school + "." + prefabName;
        // A key that is already present means this victory is not the first, so the entry is left
        // unchanged.
        if (data.ContainsKey(key)) return false;
        data[key] = "1";
        return true;
    }

    private static string Key(MagicSchool school, MagicTrial trial) =>
        TrialPrefix + school + "." + trial;

    private static int Read(IDictionary<string, string> data, string key) {
        // Negative stored values read as zero; there is no upper bound here.
        return data != null && data.TryGetValue(key, out string raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? Math.Max(0, value) : 0;
    }
}
}
