/*
 * Holds the progression gates for school ranks. MagicWorldGates records four boss defeats, and
 * MagicSchoolTrials counts troll and seeker kills plus a boss flag. Missing reports the first
 * thing still blocking a target rank, always checking the boss milestone before the trial.
 * TrialFor classifies a kill, and CountsAsAssist lets the four support schools share a victory
 * when they were used recently and nearby.
 */
using System;

namespace PRIRONOR.Magic.Definitions;

public readonly struct MagicWorldGates
{
    public readonly bool ElderDefeated, BonemassDefeated, YagluthDefeated, QueenDefeated;
    public MagicWorldGates(bool elder, bool bonemass, bool yagluth, bool queen) =>
        (ElderDefeated, BonemassDefeated, YagluthDefeated, QueenDefeated) = (elder, bonemass, yagluth, queen);
}

public readonly struct MagicSchoolTrials
{
    public readonly int Trolls, Seekers;
    public readonly bool Boss;
    public MagicSchoolTrials(int trolls, int seekers, bool boss) =>
        (Trolls, Seekers, Boss) = (trolls, seekers, boss);
}

public static class MagicGateRules
{
    public const int TrialKills = 3;
    public const float FirstVictoryPractice = 25f;
    public const double SupportWindowSeconds = 10.0;
    public const double SummoningWindowSeconds = 60.0;
    public const float AssistRange = 20f;
    public const string TrollPrefab = "Troll";
    public const string SeekerPrefab = "SeekerBrute";

    /// <summary>
    /// A boss flag wins over any prefab name. Other names match case-insensitively, and anything
    /// unmatched is None.
    /// </summary>
    public static MagicTrial TrialFor(string prefabName, bool boss)
    {
        if (boss) return MagicTrial.Boss; // prefab names are irrelevant to a boss
        if (string.Equals(prefabName, TrollPrefab, StringComparison.OrdinalIgnoreCase)) return MagicTrial.Troll;
        return string.Equals(prefabName, SeekerPrefab, StringComparison.OrdinalIgnoreCase) ? MagicTrial.Seeker : MagicTrial.None;
    }

    /// <summary>Healing, detox, barrier and summoning schools earn victory credit
    /// by assisting.</summary>
    public static bool AssistsVictory(MagicSchool school) =>
        school == MagicSchool.Healing || school == MagicSchool.Detox ||
        school == MagicSchool.Barrier || school == MagicSchool.Summoning;

    /// <summary>Summoned allies get more time than an instant ward.</summary>
    public static double AssistWindow(MagicSchool school) =>
        school == MagicSchool.Summoning ? SummoningWindowSeconds : SupportWindowSeconds;

    /// <summary>
    /// A lastUse of zero or below counts as never used. Example: Healing used at 100, now 108 and
    /// 15 m away counts. At now 111 it falls outside the 10 s window, while Summoning would have 60
    /// s.
    /// </summary>
    public static bool CountsAsAssist(MagicSchool school, double lastUse, double now, float distance) =>
        AssistsVictory(school) && lastUse > 0.0 && now >= lastUse &&
        now - lastUse <= AssistWindow(school) && !float.IsNaN(distance) &&
        distance >= 0f && distance <= AssistRange;

    /// <summary>
    /// Rank 3 needs the elder plus three troll kills, and rank 4 needs only bonemass, with no
    /// trial. Rank 5 needs yagluth plus three seeker kills, and rank 6 needs the queen plus the
    /// boss trial. Every other rank, including 1, 2 and out-of-range values, reports None. The
    /// literal 3 equals TrialKills but does not reference it.
    /// </summary>
    public static MagicProgressionBlocker Missing(int targetRank, MagicWorldGates gates,
        MagicSchoolTrials trials)
    {
        switch (targetRank)
        {
            case 3:
                if (!gates.ElderDefeated) return MagicProgressionBlocker.BossMilestone;
                if (trials.Trolls < 3) return MagicProgressionBlocker.Trial;
                return MagicProgressionBlocker.None;
            case 4:
                return gates.BonemassDefeated ? MagicProgressionBlocker.None : MagicProgressionBlocker.BossMilestone;
            case 5:
                if (!gates.YagluthDefeated) return MagicProgressionBlocker.BossMilestone;
                if (trials.Seekers < 3) return MagicProgressionBlocker.Trial;
                return MagicProgressionBlocker.None;
            case 6:
                if (!gates.QueenDefeated) return MagicProgressionBlocker.BossMilestone;
                if (!trials.Boss) return MagicProgressionBlocker.Trial;
                return MagicProgressionBlocker.None;
            default: return MagicProgressionBlocker.None;
        }
    }
}
