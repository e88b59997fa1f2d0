using System;
using System.Collections.Generic;
using System.Globalization;

namespace PRIRONOR.Magic.Definitions;

/// <summary>Permanent school affinities. They grant a bounded potency bonus
/// and a matching mana-cost relief.</summary>
public static class MagicAffinityRules
{
    public const int MaxGrade = 5;
    public const float BonusPerGrade = 0.03f;
    private const string KeyPrefix = "MT.Magic.Affinity.";
    // Cumulative points needed for grades 0..5.
    private static readonly int[] PointsForGrade = { 0, 100, 400, 1200, 3000, 7000 };
    /// <summary>
    /// School rank needed for each grade; grade 5 needs rank 6, not 5.
    /// </summary>
    private static readonly int[] RankForGrade = { 0, 1, 2, 3, 4, 6 };

    /// <summary>Even a free utility practice teaches; harder spells are worth
    /// more.</summary>
    public static int PointsFor(MagicRank spellRank) =>
        1 + Math.Max(0, Math.Min(6, (int)spellRank));

    public static int PointsNeeded(int grade)
    {
        // Out-of-range grades are clamped to 0..5 instead of throwing.
        return PointsForGrade[Math.Max(0, Math.Min(MaxGrade, grade))];
    }

    public static int RankNeeded(int grade)
    {
        return RankForGrade[Math.Max(0, Math.Min(MaxGrade, grade))];
    }

    public static int GradeByPoints(int points)
    {
        int grade = 0;
        // Scans every threshold because they rise, so the last one met is the highest grade
        // reached.
        for (int i = 1; i <= MaxGrade; i++)
        {
            if (points >= PointsForGrade[i]) grade = i;
        }
        return grade;
    }

    /// <summary>The grade the school's current rank allows. Points accumulate
    /// ahead of a gate and the requirement is rank-only.</summary>
    public static int Grade(int points, int schoolRank)
    {
        int reached = GradeByPoints(points);
        int grade = 0;
        // A grade counts only when both its points and its rank gate are met, and the scan stops
        // at the grade the points reach.
        for (int i = 1; i <= reached; i++)
        {
            if (schoolRank >= RankForGrade[i]) grade = i;
        }
        return grade;
    }

    /// <summary>Points are full but the mastery still needs its rank gate.</summary>
    public static bool WaitingForRank(int points, int schoolRank) =>
        GradeByPoints(points) > Grade(points, schoolRank);

    public static float ProgressToNext(int points, int grade)
    {
        // At or above the top grade there is no next threshold, so progress reports full.
        if (grade >= MaxGrade) return 1f;
        int from = PointsForGrade[grade];
        int to = PointsForGrade[grade + 1];
        // Example: 250 points at grade 1 gives (250 - 100) / (400 - 100) = 0.5.
        return Math.Max(0f, Math.Min(1f, (points - from) / (float)(to - from)));
    }

    /// <summary>
    /// Each grade adds 3%, so grade 5 gives 1.15x potency, and CostMultiplier below gives 0.85x
    /// cost.
    /// </summary>
    public static float PowerMultiplier(int grade) =>
        1f + BonusPerGrade * Math.Max(0, Math.Min(MaxGrade, grade));

    public static float CostMultiplier(int grade) =>
        1f - BonusPerGrade * Math.Max(0, Math.Min(MaxGrade, grade));

    public static string Key(MagicSchool school) => KeyPrefix + school;

    /// <summary>
    /// A missing, unparsable or non-positive stored value all read as zero points.
    /// </summary>
    public static int Points(IDictionary<string, string>? data, MagicSchool school) =>
        data != null &&
        data.TryGetValue(Key(school), out string? raw) &&
        int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int points) &&
        points > 0 ? points : 0;

    /// <summary>Adds points, capped at the grade-5 threshold, and returns the
    /// resulting total. Non-positive amounts leave the record untouched.</summary>
    public static int Add(IDictionary<string, string>? data,
        MagicSchool school, int amount)
    {
        if (data == null || amount <= 0) return Points(data, school);
        // Capped at 7000, the grade-5 total, so points beyond the top grade are not stored.
        int points = Math.Min(PointsForGrade[MaxGrade],
                               Points(data, school) + amount);
        // Invariant culture keeps the stored text parseable whatever the player's locale.
        data[Key(school)] = points.ToString(CultureInfo.InvariantCulture);
        return points;
    }
}
