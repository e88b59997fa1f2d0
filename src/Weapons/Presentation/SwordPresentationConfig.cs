using BepInEx.Configuration;

namespace PRIRONOR.Weapons.Presentation {
  // Switches for the sword slash presentation (effects and audio), under the
  // [Interface] section of the configuration file.
  internal static class SwordPresentationConfig {
    private static ConfigEntry<bool> _effects;
    private static ConfigEntry<bool> _sounds;
    private static ConfigEntry<bool> _whirl;

    // Visible slash: narrow semicircle arc with the blade and a trail.
    internal static bool SlashEffects => _effects == null || _effects.Value;

    // Sounds of techniques and elemental passives.
    internal static bool AbilitySounds => _sounds == null || _sounds.Value;

    // North Whirlwind: burst of sword swings on activation.
    internal static bool WhirlSound => _whirl == null || _whirl.Value;

    internal static void Bind(ConfigFile config) {
      _effects = config.Bind("Interface", "SlashEffects", true,
        "Visible slashes with the original custom shader, wind trails and particles.");
      _sounds = config.Bind("Interface", "AbilitySounds", true,
        "Play spatial sounds for sword utilities and elemental techniques.");
      _whirl = config.Bind("Interface", "WhirlSound", true,
        "North Whirlwind: a burst of sword swings when it goes off.");
    }
  }
}
