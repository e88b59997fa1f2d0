/*
 * Reads game-wide state for companions, namely boss progress, a player's best weapon skill, the
 * day and the clock. Each reader falls back to a fixed value when its game system is absent.
 */
namespace PRIRONOR.Companions.Runtime;

using PRIRONOR.Companions.Party;
using UnityEngine;

/// <summary>World-wide values a companion reads: progress stage, weapon mastery, day and time.</summary>
internal static class CompanionWorld
{
    private static readonly Skills.SkillType[] Weapons =
    {
        Skills.SkillType.Swords,
        Skills.SkillType.Knives,
        Skills.SkillType.Clubs,
        Skills.SkillType.Polearms,
        Skills.SkillType.Spears,
        Skills.SkillType.Axes,
        Skills.SkillType.Bows,
        Skills.SkillType.Unarmed,
        Skills.SkillType.ElementalMagic,
        Skills.SkillType.BloodMagic,
        Skills.SkillType.Crossbows,
    };

    /// <summary>The stage reached by the last defeated boss in order.</summary>
    internal static int Stage()
    {
        var zones = ZoneSystem.instance;
        if (zones == null) return 0;
        var defeated = 0;
        for (var index = 0; index < StrengthRules.BossKeys.Length; index++)
        {
            // This records the position of the last set key, not a count. If only keys 0 and 2 are
            // set, defeated becomes 3.
            if (zones.GetGlobalKey(StrengthRules.BossKeys[index])) defeated = index + 1;
        }
        return StrengthRules.Stage(defeated);
    }

    /// <summary>The player's best weapon skill level.</summary>
    internal static float Mastery(Player player)
    {
        var skills = player != null ? player.GetSkills() : null;
        if (skills == null) return 0f;
        var best = 0f;
        for (var index = 0; index < Weapons.Length; index++)
            best = Mathf.Max(best, skills.GetSkillLevel(Weapons[index]));
        return best;
    }

    internal static long Day()
    {
        var env = EnvMan.instance;
        // Day 0 is returned before the environment exists.
        return env != null ? env.GetDay() : 0L;
    }

    /// <summary>
    /// Without ZNet this falls back to local Time.time, which is on a different scale from world
    /// time.
    /// </summary>
    internal static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    /// <summary>
    /// The day length is floored at 1 s so divisions stay safe, and 1800 s is used when the
    /// environment is absent.
    /// </summary>
    internal static float DaySeconds()
        => EnvMan.instance != null ? Mathf.Max(1f, (float)EnvMan.instance.m_dayLengthSec) : 1800f;
}
