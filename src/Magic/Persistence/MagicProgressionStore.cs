/*
 * Keeps per-school magic progression in a character's string dictionary: practice totals for spell
 * ranks 0 to 6, a defeat count and a stored rank, each under a key built from the prefix and the
 * school name. Values are written as invariant-culture text and read back with clamping, so
 * malformed or out-of-range entries read as zero or their nearest bound instead of failing.
 * Practice and defeats only grow, through AddPractice and RecordDefeat, while SetStoredRank never
 * lowers the rank and ForceStoredRank may.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Persistence {
/// <summary>Save-owned magika progression; never derived from runtime perk ranks alone.</summary>
public static class MagicProgressionStore {
    private const string Prefix = "MT.Magic.v2.Progress.";

    public static void LoadPracticeBySpellRank(
        IDictionary<string, string> characterData, MagicSchool school, float[] destination) {
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        // The array is cleared first, so ranks with no valid stored value read as zero, and slots
        // past rank 6 stay zero even in a longer array.
        Array.Clear(destination, 0, destination.Length);
        if (characterData == null) return;
        int count = Math.Min(destination.Length, 7);
        for (int rank = 0; rank < count; rank++) {
            if (characterData.TryGetValue(PracticeKey(school, rank), out string raw)
                && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                && MagicProgressionRules.IsValidPractice(value)) {
                destination[rank] = Math.Min(100000000f, value);
            }
        }
    }

    public static float AddPractice(
        IDictionary<string, string> characterData, MagicSchool school, int spellRank, float amount) {
        if (characterData == null || spellRank < 0 || spellRank > 6
            || !MagicProgressionRules.IsValidPractice(amount)) return 0f;
        float before = ReadPractice(characterData, school, spellRank);
        float after = Math.Min(100000000f, before + amount);
        characterData[PracticeKey(school, spellRank)] = after.ToString("0.##", CultureInfo.InvariantCulture);
        // Returns the gain actually kept after the cap: with 99,999,990 stored and 20 added, the
        // total stops at 100,000,000 and 10 is returned.
        return after - before;
    }

    public static int GetDefeats(
        IDictionary<string, string> characterData, MagicSchool school) {
        return characterData != null && characterData.TryGetValue(DefeatsKey(school), out string raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
            ? Math.Max(0, Math.Min(100000000, v)) : 0;
    }

    public static bool RecordDefeat(
        IDictionary<string, string> characterData,
        MagicSchool school,
        IReadOnlyList<PRIRONOR.Magic.Definitions.MagicSpellDefinition> spells) {
        // Nothing is counted for schools where
        // MagicProgressionRules.RequiresDefeatsForIntermediate is false.
        if (characterData == null
            || !MagicProgressionRules.RequiresDefeatsForIntermediate(school, spells)) return false;
        int current = GetDefeats(characterData, school);
        // At the cap the count stays where it is and false is returned.
        if (current >= 100000000) return false;
        characterData[DefeatsKey(school)] = (current + 1).ToString(CultureInfo.InvariantCulture);
        return true;
    }

    public static int GetStoredRank(IDictionary<string, string> characterData, MagicSchool school) {
        return characterData != null && characterData.TryGetValue(RankKey(school), out string raw)
            && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? Math.Max(0, Math.Min(6, value)) : 0;
    }

    public static bool HasStoredRank(
        IDictionary<string, string> characterData, MagicSchool school) {
        return characterData?.ContainsKey(RankKey(school)) == true;
    }

    /// <summary>Monotonic persistent promotion; callers must resync runtime perks and audit.</summary>
    public static int SetStoredRank(
        IDictionary<string, string> characterData, MagicSchool school, int rank) {
        int clamped = Math.Max(0, Math.Min(6, rank));
        // Promotion only: with rank 4 stored, a request for 2 rewrites 4 and returns 4. Requests
        // are clamped to 0 through 6 first, and with null data the clamped value is returned
        // without being stored.
        int effective = Math.Max(GetStoredRank(characterData, school), clamped);
        if (characterData != null) characterData[RankKey(school)] =
                effective.ToString(CultureInfo.InvariantCulture);
        return effective;
    }

    /// <summary>Explicit, acknowledged correction; callers must audit and invalidate downstream state.</summary>
    public static int ForceStoredRank(
        IDictionary<string, string> characterData, MagicSchool school, int rank) {
        int clamped = Math.Max(0, Math.Min(6, rank));
        // Unlike SetStoredRank, this may lower the stored rank.
        if (characterData != null) characterData[RankKey(school)] =
                clamped.ToString(CultureInfo.InvariantCulture);
        return clamped;
    }

    private static float ReadPractice(
        IDictionary<string, string> characterData, MagicSchool school, int rank) {
        // Callers must pass non-null data; AddPractice checks this before calling.
        return characterData.TryGetValue(PracticeKey(school, rank), out string raw)
            && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            && MagicProgressionRules.IsValidPractice(v) ? Math.Min(100000000f, v) : 0f;
    }

    private static string PracticeKey(MagicSchool school, int rank) =>
        Prefix + school + ".Practice." + rank.ToString(CultureInfo.InvariantCulture);
    private static string DefeatsKey(MagicSchool school) => Prefix + school + ".Defeats";
    private static string RankKey(MagicSchool school) => Prefix + school + ".Rank";
}
}
