/*
 * Declares the Levitation config section for the humanoid levitation charge. It holds a switch, a
 * fade time in seconds and seven animation clip names, each in a static ConfigEntry that other
 * code reads after binding.
 */
using BepInEx.Configuration;

namespace PRIRONOR.Magic.Presentation;

/// <summary>Optional replacement animations for the humanoid levitation charge.</summary>
internal static class LevitationAnimationSettings
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Fade;
    internal static ConfigEntry<string> Takeoff;
    internal static ConfigEntry<string> Flight;
    internal static ConfigEntry<string> Float;
    internal static ConfigEntry<string> Ascend;
    internal static ConfigEntry<string> Descend;
    internal static ConfigEntry<string> Fall;
    internal static ConfigEntry<string> Landing;

    /// <summary>
    /// Must run before any entry is read, because every field stays null until its Bind call.
    /// Values already stored in the config file take precedence over the defaults given here.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("Levitation", "CustomAnimations", true,
            "Use the original humanoid levitation animations.");
        Fade = config.Bind("Levitation", "SmoothFade", 0.5f,
            "Seconds of smooth transition between animations.");
        // Takeoff is the only clip whose default is an empty string.
        Takeoff = config.Bind("Levitation", "TakeoffAnim", "",
            "Takeoff animation; empty blends directly to flight.");
        Float = config.Bind("Levitation", "FloatAnim", "Floating", "Floating animation clip.");
        Descend = config.Bind("Levitation", "DescendAnim", "Falling_To_Landing", "Descending animation clip.");
        Fall = config.Bind("Levitation", "FallAnim", "Falling_To_Landing", "Falling animation clip.");
        Ascend = config.Bind("Levitation", "AscendAnim", "Stand_To_Freehang", "Ascending animation clip.");
        Flight = config.Bind("Levitation", "Flight", "Flying", "Forward boosted flight animation clip.");
        Landing = config.Bind("Levitation", "Landing", "Landing", "Landing animation clip.");
    }
}
