/*
 * Holds four admin-only float settings in the Movement section, used by the statuses that move the
 * character. Each getter reads its bound config entry, or returns the same default that Bind
 * registers while the entry is still null. Callers can therefore read the values before Bind runs
 * without a null check.
 */
using BepInEx.Configuration;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Kernel
{
    /// <summary>
    /// [Movement] settings for the support statuses that move the character (wind step, sprint
    /// impulse, levitation). Until the config is bound, the defaults are returned.
    /// </summary>
    internal static class MagicMovementSettings
    {
        private const string Section = "Movement";

        private static ConfigEntry<float> _wind;
        private static ConfigEntry<float> _sprint;
        private static ConfigEntry<float> _sprintJump;
        private static ConfigEntry<float> _levitation;

        internal static float WindStepSpeed
        {
            // The fallback is 1.40, the same as the default passed to Bind, so the value stays the
            // same across binding when nothing is configured.
            get { return _wind != null ? _wind.Value : 1.40f; }
        }

        internal static float SprintSpeed
        {
            get { return _sprint != null ? _sprint.Value : 1.40f; }
        }

        internal static float SprintJump
        {
            get { return _sprintJump != null ? _sprintJump.Value : 1.40f; }
        }

        internal static float LevitationSpeedScale
        {
            get { return _levitation != null ? _levitation.Value : 1.00f; }
        }

        /// <summary>
        /// Bind must be given the plugin's ConfigFile before any user setting takes effect. Until
        /// then, every getter returns its hard-coded default.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _wind = config.Bind(Section, "WindStepSpeed", 1.40f, Admin(
                "Speed multiplier of the wind-step status (no fall damage while it lasts).", 1f, 3f));
            _sprint = config.Bind(Section, "SprintSpeed", 1.40f, Admin(
                "Speed multiplier of the sprint impulse status.", 1f, 3f));
            _sprintJump = config.Bind(Section, "SprintJump", 1.40f, Admin(
                "Jump multiplier of the sprint impulse status.", 1f, 3f));
            // Levitation alone allows values below 1 (down to 0.25), so it can slow flight. The
            // other three multipliers cannot go below their normal speed of 1.
            _levitation = config.Bind(Section, "LevitationSpeedScale", 1.00f, Admin(
                "Scales levitation flying speed (slow and fast).", 0.25f, 3f));
        }

        /// <summary>
        /// The AcceptableValueRange makes BepInEx clamp stored values into [min, max]. The
        /// attribute object marks each entry as admin-only for the configuration manager.
        /// </summary>
        private static ConfigDescription Admin(string description, float min, float max)
        {
            return new ConfigDescription(description, new AcceptableValueRange<float>(min, max),
                new object[] { new ConfigurationManagerAttributes { IsAdminOnly = true } });
        }
    }
}
