using System;

namespace PRIRONOR.Magic.Meditation;

/// <summary>Pure meditation rules. No Unity.</summary>
public static class MagicMeditationRules
{
    // ----- reserve ---------------------------------------------------------

    public const float ReserveCap = 30f;
    /// <summary>
    /// Reserve XP per meditating second, before the multiplier; nothing is gained at or above
    /// ReserveCap.
    /// </summary>
    public const float ReserveXpPerSecond = 0.4f;

    /// <summary>
    /// Regen multiplier is 2 + 0.2 per tier, 2.2 at tier 1 and 4.0 at tier 10.
    /// </summary>
    public const float RegenMultiplierBase = 2f;
    public const float RegenMultiplierPerLevel = 0.2f;

    // ----- Calm Mind buff --------------------------------------------------

    public const float BuffManaPerLevel = 0.03f;
    /// <summary>
    /// At tier 10 Calm Mind gives 30% more base mana and 50% faster regeneration.
    /// </summary>
    public const float BuffRegenPerLevel = 0.05f;
    /// <summary>Buff seconds needed before stopping grants Calm Mind.</summary>
    public const float MinBuffSeconds = 30f;
    /// <summary>
    /// Seconds between on-screen meditation progress notices.
    /// </summary>
    public const float NoticeSeconds = 3f;

    // ----- meditation skill table ------------------------------------------

    public static int Level(float meditationSkill)
        => Clamp((int)Math.Floor(meditationSkill / 10f) + 1, 1, 10);

    // ----- XP multipliers --------------------------------------------------

    public static float XpMultiplier(bool nearFire, bool rested)
        => 1f + (nearFire ? 0.5f : 0f) + (rested ? 0.25f : 0f);

    /// <summary>
    /// Meditation XP reuses the regen per-level step, 0.2 per second; fire plus rested makes it 0.2
    /// × 1.75 = 0.35.
    /// </summary>
    public static float MeditationXp(float multiplier) => RegenMultiplierPerLevel * multiplier;

    public static float ReserveXp(float reserveSkill, float multiplier)
        => reserveSkill < ReserveCap ? ReserveXpPerSecond * multiplier : 0f;

    // ----- regen -----------------------------------------------------------

    /// <summary>Base regen multiplier while meditating (2× base + 20% per tier).</summary>
    public static float RegenMultiplier(int level) => RegenMultiplierBase + Clamp(level, 1, 10) * RegenMultiplierPerLevel;

    // ----- Calm Mind -------------------------------------------------------

    /// <summary>Buff seconds gained per meditating second (×1.5 near fire).</summary>
    public static float BuffGainPerSecond(bool nearFire) => 2f * (nearFire ? 1.5f : 1f);

    /// <summary>
    /// Buff length cap in seconds: 360 at tier 1, 900 at tier 10.
    /// </summary>
    public static float MaxBuffSeconds(int level) => (5 + Clamp(level, 1, 10)) * 60f;

    /// <summary>Buff seconds after one meditating second, capped by level.</summary>
    public static float AddBuff(float current, bool nearFire, int level)
        => Math.Min(current + BuffGainPerSecond(nearFire), MaxBuffSeconds(level));

    public static float ManaBonus(int level) => Clamp(level, 1, 10) * BuffManaPerLevel;

    public static float RegenBonus(int level) => Clamp(level, 1, 10) * BuffRegenPerLevel;

    // ----- stop ------------------------------------------------------------

    /// <summary>
    /// Meditation stops when the character stops sitting (any action cancels
    /// the emote) or the key is pressed; the grace tick protects the frame
    /// the emote starts.
    /// </summary>
    public static bool ShouldStop(bool stillSitting, bool keyPressedAgain) => !stillSitting || keyPressedAgain;

    /// <summary>
    /// Inclusive clamp; levels outside 1..10 are pulled into range.
    /// </summary>
    private static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
}
