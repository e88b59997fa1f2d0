/*
 * Registers the mod's custom status effects with Jotunn's ItemManager, once, and offers helpers
 * that apply, restart and time them. Effects are looked up by the stable hash of their name.
 * Register returns early while ItemManager is not available, so it can be called again later.
 * ShowPowerTimer reuses the generic power timer effect, giving it the spell's name and icon.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.Vfx;
using PRIRONOR.Magic.Localization;
using UnityEngine;

namespace PRIRONOR.Magic.Execution.WorldParity;

internal static class WorldStatusEffects
{
    internal const string Light = "MT_Magic_WorldLight";
    internal const string Steps = "MT_Magic_WorldSteps";
    internal const string Levitating = "MT_Magic_Levitating";
    internal const string FlightLanding = "MT_Magic_FlightLanding";
    internal const string Landing = "MT_Magic_WorldLanding";
    internal const string EarthFall = "MT_Magic_WorldEarthFall";
    internal const string Sprint = "MT_Magic_WorldSprint";
    internal const string Paralysis = "MT_Magic_WorldParalysis";
    internal const string PowerTimer = "MT_Magic_PowerTimer";
    /// <summary>
    /// The hashes are computed once. ParalysisHash is also checked by the StartAttack patch.
    /// </summary>
    internal static readonly int LandingHash = StringExtensionMethods.GetStableHashCode(Landing);
    internal static readonly int EarthFallHash = StringExtensionMethods.GetStableHashCode(EarthFall);
    internal static readonly int ParalysisHash = StringExtensionMethods.GetStableHashCode(Paralysis);
    private static readonly int PowerTimerHash = StringExtensionMethods.GetStableHashCode(PowerTimer);
    private static bool _registered;
    /// <summary>
    /// Sprites are cached by icon asset ID, including a null result, so a missing texture is looked
    /// up only once.
    /// </summary>
    private static readonly Dictionary<string, Sprite> PowerIcons = new Dictionary<string, Sprite>();
    /// <summary>
    /// Each call gives the status ID, the localization key prefix, the default ttl in seconds and
    /// the icon ID. A null icon leaves the effect without one, and the power timer's 60 s is
    /// replaced when it is shown.
    /// </summary>
    internal static void Register()
    { if (_registered || ItemManager.Instance == null) return; Add<WorldLevitatingStatus>(Levitating, "status_levitating", 0, "hechizo_levitar"); Add<WorldFlightLandingStatus>(FlightLanding, "status_flight_landing", 60, "hechizo_aterrizar"); Add<WorldLightStatus>(Light, "status_lighten", 40, "gravedad"); Add<WorldStepsStatus>(Steps, "status_wind_step", 10, "viento"); Add<WorldLandingStatus>(Landing, "status_wind_boost", 60, "viento"); Add<WorldEarthFallStatus>(EarthFall, "status_earth_fall", 60, "tierra"); Add<WorldSprintStatus>(Sprint, "status_wind_feet", 6, "viento"); Add<WorldParalysisStatus>(Paralysis, "status_paralysis", 2, null); Add<StatusEffect>(PowerTimer, "status_power_timer", 60, null); _registered = true; }

    /// <summary>
    /// Name and tooltip come from key + "_name" and key + "_description". The icon sprite covers
    /// the whole texture, with a centred pivot and 100 pixels per unit.
    /// </summary>
    private static void Add<T>(string id, string key, float duration, string icon) where T : StatusEffect
    { var effect = ScriptableObject.CreateInstance<T>(); effect.name = id; effect.m_name = Tr.Token(key + "_name"); effect.m_tooltip = Tr.Token(key + "_description"); effect.m_ttl = duration; var texture = icon == null ? null : IconService.GetIcon(icon); if (texture != null) effect.m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100); ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)); }

    /// <summary>
    /// Succeeds only for a living target whose SEMan returns an instance.
    /// </summary>
    internal static bool Apply(Character target, string name)
    { if (target == null || target.IsDead()) return false; return target.GetSEMan().AddStatusEffect(name.GetStableHashCode(), true) != null; }

    /// <summary>
    /// Removing first makes Apply add the effect anew instead of refreshing the instance already
    /// there.
    /// </summary>
    internal static bool Restart(Character target, string name)
    { if (target == null || target.IsDead()) return false; target.GetSEMan().RemoveStatusEffect(name.GetStableHashCode(), false); return Apply(target, name); }

    /// <summary>
    /// Only the local player gets the timer, only for a positive duration, and only after
    /// registration.
    /// </summary>
    internal static void ShowPowerTimer(Player p, MagicSpellDefinition s, float seconds)
    { if (p == null || s == null || p != Player.m_localPlayer || seconds <= 0 || !_registered) return;
        var manager = p.GetSEMan();
        // Remove then add, so the timer restarts cleanly before its ttl, name and icon are
        // overwritten.
        manager.RemoveStatusEffect(PowerTimerHash, true);
        var effect = manager.AddStatusEffect(PowerTimerHash, true);
        if (effect == null) return;
        effect.m_ttl = seconds;
        effect.m_name = Tr.Token(s.DisplayNameKey);
        if (!PowerIcons.TryGetValue(s.IconAssetId, out var icon))
        {
            var texture = IconService.GetIcon(s.IconAssetId);
            icon = texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
            PowerIcons[s.IconAssetId] = icon;
        }
        if (icon != null) effect.m_icon = icon;
    }

    /// <summary>
    /// The seconds value travels as the skill-level argument, so WorldParalysisStatus.SetLevel
    /// stores it and turns it into the actual duration through ParalysisSeconds.
    /// </summary>
    internal static void Paralyze(Character target, float seconds)
    { if (target == null || target.IsDead()) return; target.GetSEMan().AddStatusEffect(ParalysisHash, true, 0, seconds); }
}
