/*
 * Bow mastery maths and the bow ability helpers built on it. The static rules scale cooldowns and
 * wear by rank, and TryProject turns a base ActionUsage into the cost, cooldown, duration and shot
 * values a bow ability will show for the session's player. BowShotRules maps skill and draw speed
 * to shot scaling, and BowFletchingAudio picks one wood-crafting sound per scene.
 * BowFletchingChannel is a timer: Begin must be called before Progress or Advance report anything.
 */
using System;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Weapons.Kernel;
using PRIRONOR.Weapons.Progression;
using PRIRONOR.Weapons.Talents;
using UnityEngine;

namespace PRIRONOR.Weapons.Bow;

internal static class BowMasteryRules
{
    internal const int MaximumRank = 10;
    /// <summary>
    /// Keeps a rank inside 0..10, for example 12 becomes 10 and −3 becomes 0.
    /// </summary>
    internal static int Clamp(int rank) => Math.Max(0, Math.Min(MaximumRank, rank));
    internal static int Power(int rank) => MasteryLadderRules
        .LegacyRank(rank, 0);

    /// <summary>
    /// Counts the ranks above the required one and never returns less than 0.
    /// </summary>
    internal static int ExtraRanks(int rank, int required)
        => Math.Max(0, MasteryLadderRules.LegacyRank(rank, required) - required);

    /// <summary>
    /// Each power step cuts the cooldown by 4%, so power 5 turns 10 s into 8 s. The result never
    /// drops below minimum, even if the product goes negative.
    /// </summary>
    internal static double Cooldown(double seconds, int rank, double minimum = 0d)
        => Math.Max(minimum, seconds * (1d - 0.04 * Power(rank)));

    /// <summary>
    /// Uses the same 4% per power step as Cooldown but has no floor. At power 5 this gives 0.8, the
    /// share of durability loss that BowDurabilityPatch leaves in place.
    /// </summary>
    internal static float WearMultiplier(int rank)
        => 1f - 0.04f * Power(rank);
}

internal static class BowPowerUsage
{
    internal static bool Supports(string id)
    {
        return id is "bow_focus" or "bow_retreat" or "bow_eagle"
            or "bow_piercing" or "bow_god" or "bow_bind"
            or "bow_rain" or "bow_volley";
    }

    /// <summary>
    /// For these two abilities, the recovery time also covers how long the effect lasts.
    /// </summary>
    internal static bool RecoveryCoversEffect(string id)
        => id is "bow_retreat" or "bow_eagle";

    internal static bool DurationFollowsTalents(string id)
        => id == "bow_focus";

    /// <summary>
    /// Returns false and a null projection for a null usage, a missing player or an unsupported id.
    /// Otherwise it scales the resource cost by the bow talent cost factor and picks the cooldown,
    /// duration, preparation time and shot count for each ability.
    /// </summary>
    internal static bool TryProject(string id, ActionUsage usage,
        SwordPlayerSession session, out ActionUsage projected)
    {
        projected = null;
        if (usage is null || session?.Player == null || !Supports(id)) return false;
        WeaponTalentModifiers talents = WeaponTalentProvider.Instance.For(session.Player,
            WeaponTalents.Index(Skills.SkillType.Bows));
        int rank = session.WeaponMastery.Rank(WeaponMasteryKind.Bows);
        float cost = usage.ResourceCost * talents.Cost;
        float duration = usage.DurationSeconds;
        float preparation = usage.PreparationSeconds;
        int shots = usage.Attacks;
        double cooldown;
        // Every ability except volley reads its cooldown from the live total in its own session
        // state. Focus also multiplies its duration by the talent duration factor, and bind takes
        // its duration from the mastery rank.
        if (id == "bow_focus")
        {
            cooldown = session.BowFocus.CooldownTotal;
            duration = usage.DurationSeconds * talents.Duration;
        }
        else if (id == "bow_retreat") cooldown = session.BowRetreat.CooldownTotal;
        else if (id == "bow_eagle") cooldown = session.BowEagle.CooldownTotal;
        else if (id == "bow_piercing") cooldown = session.BowPiercing.CooldownTotal;
        else if (id == "bow_god") cooldown = session.BowGod.CooldownTotal;
        else if (id == "bow_bind")
        {
            cooldown = session.BowBind.CooldownTotal;
            duration = BowBindRules.Duration(rank);
        }
        else if (id == "bow_rain") cooldown = session.BowRain.CooldownTotal;
        else
        {
            // Volley uses an 18 s base cooldown scaled by talents. While it is prepared, the shot
            // count and window come from session state; otherwise they come from the rank-based
            // charge rules plus talent charges.
            cooldown = 18f * talents.Cooldown;
            bool prepared = session.BowVolley.Prepared;
            shots = prepared ? session.BowVolley.Maximum
                : Techniques.Rules.ChargedArtRules.PhysicalCharges(rank) + talents.Charges;
            preparation = prepared ? session.BowVolley.Window
                : Techniques.Rules.ChargedArtRules.PhysicalWindow(rank) * talents.Equipped;
        }
        // Cast kind, icon, cast time, blocks and tick interval are passed through unchanged from
        // the base usage.
        projected = new ActionUsage(usage.CastKind, usage.ResourceIconId, cost,
            (float)cooldown, usage.CastSeconds, duration, preparation, shots,
            usage.Blocks, usage.TickIntervalSeconds);
        return true;
    }
}

/// Pure, testable mapping from live draw readiness to shot authority.
internal static class BowShotRules
{
    internal const float RankStep = 0.08f;
    internal const float MinimumTension = 0.4f;

    /// <summary>
    /// The scale is 0.6 + 0.4 × the factor clamped to 0..1, so a factor of 0.5 gives 0.8. A NaN or
    /// infinite factor gives the floor of 0.6.
    /// </summary>
    internal static float SkillScale(float skillFactor)
    {
        return IsFinite(skillFactor)
            ? 0.6f + MinimumTension * Math.Max(0f, Math.Min(1f, skillFactor))
            : 0.6f;
    }

    /// <summary>
    /// Adds 8% per rank above the required one, for example 1.16 at two extra ranks.
    /// </summary>
    internal static float RankScale(int rank, int required, float step = RankStep)
        => 1f + step * BowMasteryRules.ExtraRanks(rank, required);

    /// <summary>
    /// Tension is 0.4 + 0.6 × readiness, where readiness is the speed divided by the maximum,
    /// clamped to 0..1. A speed of 30 out of 60 gives 0.7. A bad or negative speed gives 0.4, and a
    /// maximum that is invalid or at most 0.01 counts as full readiness.
    /// </summary>
    internal static float Tension(float projectileSpeed, float maximumSpeed)
    {
        if (!IsFinite(projectileSpeed) || projectileSpeed < 0f)
            return MinimumTension;
        float readiness = !IsFinite(maximumSpeed) || maximumSpeed <= 0.01f
            ? 1f
            : Math.Max(0f, Math.Min(1f, projectileSpeed / maximumSpeed));
        return MinimumTension + (1f - MinimumTension) * readiness;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// Wood-crafting audio borrowed from vanilla effect prefabs.
internal static class BowFletchingAudio
{
    private static readonly string[] Sources =
    {
        "sfx_build_hammer_wood",
        "sfx_wood_hit",
        "sfx_gui_craftitem_workbench_end",
    };
    private static ZNetScene _scene;
    private static string _source;

    /// <summary>
    /// Looks up the sound once per ZNetScene instance, taking the first prefab in Sources that the
    /// scene has. _source is reset so that a new scene looks it up again.
    /// </summary>
    internal static void Warmup()
    {
        if (Jotunn.Managers.GUIManager.IsHeadless()
            || ZNetScene.instance == null || _scene == ZNetScene.instance)
            return;
        _scene = ZNetScene.instance;
        _source = null;
        for (int i = 0; i < Sources.Length; i++)
        {
            if (_scene.GetPrefab(Sources[i]) == null) continue;
            _source = Sources[i];
            break;
        }
        if (_source == null) UnityEngine.Debug.LogWarning("MT.Sword: no wood-crafting sound prefab was available.");
    }

    internal static void Play(Vector3 position)
    {
        if (!Weapons.Presentation.SwordPresentationConfig.AbilitySounds
            || Jotunn.Managers.GUIManager.IsHeadless()) return;
        // Calling Warmup here catches a scene change. If no prefab was found, no sound plays.
        Warmup();
        if (_source != null)
            Weapons.Presentation.SwordVanillaFx.Spawn(_source, position, 1f, 3f);
    }
}

/// Pure start/progress authority for a three-second channel. An invalid step
/// cancels it instead of advancing.
internal sealed class BowFletchingChannel
{
    private readonly double _seconds;
    private double _started;
    internal BowFletchingChannel(double seconds = 3d)
    {
        // A zero, negative or NaN length falls back to 3 seconds, because the comparison is false
        // for NaN.
        _seconds = seconds > 0d ? seconds : 3d;
    }

    internal bool Active { get; private set; }
    internal void Begin(double now)
    {
        _started = now;
        // A NaN or infinite start time leaves the channel inactive.
        Active = !double.IsNaN(now) && !double.IsInfinity(now);
    }
    internal void Cancel() => Active = false;
    /// <summary>
    /// Returns the elapsed fraction clamped to 0..1, so 1.5 s into a 3 s channel gives 0.5. When
    /// inactive it returns 0.
    /// </summary>
    internal float Progress(double now)
        => Active && !double.IsNaN(now)
            ? (float)Math.Max(0d, Math.Min(1d, (now - _started) / _seconds)) : 0f;
    internal bool Advance(double now, bool valid)
    {
        if (!Active) return false;
        // An invalid step, a time that is not finite, or a clock that runs backwards cancels the
        // channel instead of advancing it.
        if (!valid || double.IsNaN(now) || double.IsInfinity(now) || now < _started)
        {
            Cancel();
            return false;
        }
        // Completion deactivates the channel, so Advance returns true only once per Begin.
        if (now - _started < _seconds) return false;
        Cancel();
        return true;
    }
}
