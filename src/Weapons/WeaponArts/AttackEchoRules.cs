using System;

namespace PRIRONOR.Weapons.WeaponArts
{
  internal static class AttackEchoRules
  {
    internal const int Maximum = 3;

    // Seconds between echo swings.
    internal const float Interval = 0.16f;

    // How many swings a source attack produces: the spear echo swings Maximum
    // times, otherwise once.
    internal static int Count(string id)
    {
      return id == "spear_echo" ? Maximum : 1;
    }

    // The knife echo's count depends on its rank; other attacks use Count(id).
    internal static int Count(string id, int rank)
    {
      return id == "knife_echo" ? KnifeShadows(rank) : Count(id);
    }

    // One shadow up to rank 4, two from rank 5, three from rank 7 on.
    internal static int KnifeShadows(int rank)
    {
      // C# division truncates toward zero. Rank 5 gives 1+1=2 and rank 7 gives 3. Rank 2 gives
      // 1+0=1, and rank 1 gives 0, which is raised to 1. High ranks are capped at Maximum.
      return Math.Max(1, Math.Min(Maximum, 1 + (rank - 3) / 2));
    }

    // Share for each shadow of a fan of the given size.
    internal static float KnifeShadowShare(int shadows)
    {
      // The shares add up to more than one: 2 shadows give 1.5 and 3 shadows give 1.8 of the base
      // damage.
      return shadows <= 1 ? 1f : shadows == 2 ? 0.75f : 0.6f;
    }

    // Each echo receives one equal share of the damage.
    internal static float DamageShare(int echoes)
    {
      // Counts are clamped to 1..Maximum, so 0 gives 1 and 5 gives 1/3.
      return 1f / Math.Max(1, Math.Min(Maximum, echoes));
    }
  }
}
