/*
 * Binds the admin "Sleep and Recovery" settings from a BepInEx ConfigFile and exposes them as
 * read-only static properties. Bind has to run before any property is read, because every entry
 * stays null until then. Float settings pass through FiniteValue, so a NaN or infinite value reads
 * as the entry's default. The day length combines the override with EnvMan's live day length, or
 * 1800 seconds when no EnvMan instance exists, through ToukiRestRules.DayLengthSeconds.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Touki;
using PRIRONOR.Touki.Localization;
using PRIRONOR.Touki.Resources;

namespace PRIRONOR.Touki.Progression
{
    /// <summary>
    /// Admin settings for sleep, insomnia and recovery.
    /// </summary>
    internal static class ToukiRestConfig
    {
        /// <summary>
        /// Assigned only in Bind; reading a property before Bind dereferences a null entry and
        /// throws.
        /// </summary>
        private static ConfigEntry<float> _daySeconds, _minimumSleep, _interval, _effortPenalty, _rested,
            _regenPenalty;
        private static ConfigEntry<int> _grace;
        private static ConfigEntry<bool> _insomnia;

        /// <summary>Effective world-clock day length in seconds.</summary>
        public static float DayLengthSeconds =>
            ToukiRestRules.DayLengthSeconds(_daySeconds.Value, EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f);
        public static float MinimumSleepSeconds => FiniteValue(_minimumSleep);
        public static float MinimumRestIntervalDays => FiniteValue(_interval);
        public static float EffortPenaltyPerNight => FiniteValue(_effortPenalty);
        public static float RestedMultiplier => FiniteValue(_rested);
        public static float StaminaRegenPenalty => FiniteValue(_regenPenalty);
        /// <summary>
        /// Read raw because the int entry's AcceptableValueRange already keeps it within 0..100.
        /// </summary>
        public static int GraceNights => _grace.Value;
        public static bool InsomniaEnabled => _insomnia.Value;

        public static void Bind(ConfigFile config)
        {
            // Number registers each float with its range, so BepInEx keeps stored values inside
            // [minimum, maximum].
            _daySeconds = Number(config, "Sleep and Recovery", "DayLengthSecondsOverride", 0f, 0f, 86400f,
                "Effective full day/night cycle in world-clock seconds. 0 uses Valheim's current day length automatically. For time mods that do not update it, set their full cycle length here. Shared by insomnia and the recovery interval; does not change Valheim's clock.");
            // Bound directly rather than through Number because it is a bool and has no numeric
            // range.
            _insomnia = config.Bind("Sleep and Recovery", "InsomniaEnabled", true,
                ToukiServerConfig.Admin("Enable sleepless skill XP, training effort and stamina recovery penalties. Disabling does not remove the need to sleep for Toki level assimilation."));
            _grace = config.Bind("Sleep and Recovery", "GraceNights", 0,
                ToukiServerConfig.Admin("Additional full cycles allowed before sleeplessness starts. 0 preserves the original thresholds.",
                    new AcceptableValueRange<int>(0, 100)));
            _minimumSleep = Number(config, "Sleep and Recovery", "MinimumSleepSeconds", 5f, 0f, 300f,
                "Minimum real seconds in a completed sleep session for consolidation. Waking before this does not consume effort.");
            _interval = Number(config, "Sleep and Recovery", "MinimumRestIntervalDays", 0.4f, 0f, 10f,
                "Minimum fraction of an effective world day between qualifying sleep consolidations. 0 disables the interval, allowing repeated sleeps to advance progression.");
            _effortPenalty = Number(config, "Sleep and Recovery", "EffortPenaltyPerMissedNight", 0.25f, 0f, 1f,
                "Fraction of stored effort lost per sleepless night when consolidating, up to the existing cap. 0 disables this penalty only.");
            _rested = Number(config, "Sleep and Recovery", "RestedConsolidationMultiplier", 1.25f, 1f, 10f,
                "Effort consolidation multiplier when the vanilla Rested effect is active. Applies to bed sleep and magical rest.");
            _regenPenalty = Number(config, "Sleep and Recovery", "SleeplessStaminaRegenPenalty", 0.1f, 0f, 1f,
                "Stamina regeneration reduction from the third sleepless night onward (0.10 = 10%). 0 disables this penalty only.");
        }

        // Non-finite values fall back to the entry's default.
        private static float FiniteValue(ConfigEntry<float> entry)
        {
            // Both checks are needed because a NaN or infinity would otherwise flow into sleep
            // arithmetic; for example a NaN MinimumRestIntervalDays reads as its default 0.4.
            if (!float.IsNaN(entry.Value) && !float.IsInfinity(entry.Value)) return entry.Value;
            // DefaultValue is typed object, so the cast relies on every float entry having been
            // bound with a float default, as Number does.
            return (float)entry.DefaultValue;
        }

        /// <summary>
        /// Wraps the description in ToukiServerConfig.Admin together with the [minimum, maximum]
        /// range, so every setting bound here carries both.
        /// </summary>
        private static ConfigEntry<float> Number(ConfigFile config, string section, string key,
            float value, float minimum, float maximum, string description)
            => config.Bind(section, key, value, ToukiServerConfig.Admin(description, new AcceptableValueRange<float>(minimum, maximum)));
    }
}
