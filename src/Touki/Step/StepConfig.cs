/*
 * Binds the Step system's gameplay settings to a BepInEx config file and exposes them through
 * clamped getters. Bind must run before any getter is read, because each getter reads a
 * ConfigEntry that stays null until then. Every entry is tagged admin-only through
 * ConfigurationManagerAttributes.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.Touki.Step
{
    internal static class StepConfig
    {
        static ConfigEntry<bool> _withoutMantle;
        static ConfigEntry<float> _cooldown4, _cooldown10, _breakDistance;
        static ConfigEntry<float> _window, _costPerChain, _cooldownPerChain;
        static ConfigEntry<int> _maximumChain;

        public static bool WithoutMantle => _withoutMantle.Value;
        /// <summary>
        /// Negative settings read as 0. For example, -5 seconds gives no recovery time rather than
        /// a negative one.
        /// </summary>
        public static float Cooldown4 => Mathf.Max(0f, _cooldown4.Value);
        public static float Cooldown10 => Mathf.Max(0f, _cooldown10.Value);
        /// <summary>
        /// Clamped into [0, 1], so a value of 1.3 reads as 1 and this multiplier cannot lengthen
        /// recovery.
        /// </summary>
        public static float BreakDistance => Mathf.Clamp01(_breakDistance.Value);
        public static float Window => Mathf.Max(0f, _window.Value);
        /// <summary>
        /// Zero adds no extra cost per chained Step, and negative values behave the same way.
        /// </summary>
        public static float CostPerChain => Mathf.Max(0f, _costPerChain.Value);
        public static float CooldownPerChain => Mathf.Max(0f, _cooldownPerChain.Value);
        /// <summary>
        /// A negative setting reads as 0, which the description treats as no chain limit.
        /// </summary>
        public static int MaximumChain => Mathf.Max(0, _maximumChain.Value);

        /// <summary>Bind the gameplay values owned by the Step system.</summary>
        public static void Bind(ConfigFile config)
        {
            // Defaults: no stamina fallback, 15 s and 10 s recovery, 0.7 break multiplier, 30 s
            // fatigue window, +0.5 cost and +5 s recovery per chained Step, and a chain of 3.
            _withoutMantle = config.Bind("Gameplay", "StepWithoutMantleAllowed", false,
                Admin("Allow a shorter Step paid with stamina when the mantle reserve cannot pay."));
            _cooldown4 = config.Bind("Cooldown", "CooldownLv4", 15f,
                Admin("Recovery seconds after the Step at level 4 and below."));
            _cooldown10 = config.Bind("Cooldown", "CooldownLv10", 10f,
                Admin("Recovery seconds after the Step at level 10."));
            _breakDistance = config.Bind("Cooldown", "BreakDistance", 0.7f,
                Admin("Level 7+: recovery multiplier when stepping toward an enemy within 15 m."));
            _window = config.Bind("Fatigue", "Window", 30f,
                Admin("Seconds since the last Step before fatigue resets."));
            _costPerChain = config.Bind("Fatigue", "CostPerChain", 0.5f,
                Admin("Additional charge cost multiplier per previous Step in the chain."));
            _cooldownPerChain = config.Bind("Fatigue", "CooldownPerChain", 5f,
                Admin("Additional recovery seconds per previous Step in the chain."));
            _maximumChain = config.Bind("Fatigue", "MaxChain", 3,
                Admin("Maximum chained Steps before resting; zero disables the limit."));
        }

        /// <summary>
        /// Attaches IsAdminOnly to each description so configuration manager tools treat the
        /// setting as admin-only.
        /// </summary>
        static ConfigDescription Admin(string description)
            => new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
