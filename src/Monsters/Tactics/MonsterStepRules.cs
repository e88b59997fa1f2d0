/*
 * Decides which monsters qualify for the step and sets the timings and distances the motor uses;
 * callers supply the prefab, levels and distance.
 */
namespace PRIRONOR.Monsters.Tactics;

using static PRIRONOR.Monsters.MiniBosses.MiniBossRules;

/// <summary> Pure species and timing rules for elite attack steps. </summary>
public static class MonsterStepRules {
  public const float Warning = 0.5f;
  /// <summary>
  /// Times are seconds on Time.time; Distance is the step length checked by the motor's path test.
  /// </summary>
  public const float Duration = 0.28f;
  public const float Recovery = 0.7f;
  public const float Distance = 4.48f;
  private static readonly string[] Families =
    ["Skeleton", "Draugr", "Goblin", "Charred", "Fenring", "Ulv", "Asksvin"];

  /// <summary>
  /// Null or empty names, and names containing Shaman, Mage or Warlock in any case, are rejected
  /// before the prefix match.
  /// </summary>
  public static bool Family(string prefab)
    => !string.IsNullOrEmpty(prefab) && prefab.IndexOf("Shaman",
          System.StringComparison.OrdinalIgnoreCase) < 0
      && prefab.IndexOf("Mage", System.StringComparison.OrdinalIgnoreCase)
        < 0
      && prefab.IndexOf("Warlock", System.StringComparison.OrdinalIgnoreCase)
        < 0
      && TacticsRules.MatchesPrefix(prefab, Families);

  public static bool Eligible(
    string prefab, int monsterLevel, int rank, float playerLevel)
    => Family(prefab) && Level(playerLevel) >= 50
      && (monsterLevel >= 4 || rank >= 2);

  public static float Cooldown(float playerLevel)
    => 18f - 6f * Level(playerLevel) / 100f;
  /// <summary>
  /// Both bounds are inclusive, and NaN is rejected.
  /// </summary>
  public static bool CanClose(float distance) => !float.IsNaN(distance)
    && distance >= 8f && distance <= 16f;
}
