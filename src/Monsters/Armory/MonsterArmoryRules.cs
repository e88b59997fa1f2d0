/*
 * Holds the pure rules behind monster arming: which prefab names qualify and which weapon, bow and
 * arrow names belong to each biome. It also defines how a biome falls back toward Meadows and how
 * a seed maps to a pool index. The biome constants are single-bit values compared by exact match,
 * so a combined mask falls to each switch's default.
 */
using System;

namespace PRIRONOR.Monsters.Armory
{
  public static class MonsterArmoryRules
  {
    /// <summary>
    /// Families are matched as case-sensitive name prefixes. Excluded entries are matched as
    /// case-insensitive substrings anywhere in the name.
    /// </summary>
    private static readonly string[] Families = { "Skeleton", "Draugr", "Goblin", "Charred" };
    private static readonly string[] Excluded =
    {
      "Archer", "Ranged", "Shaman", "Mage", "Brute", "Twitcher", "Warlock",
      "King", "Hildir", "Dyrnwyn", "Fader"
    };
    private static readonly string[] MeadowsWeapons = { "Club", "AxeFlint" };
    private static readonly string[] BlackForestWeapons = { "SwordBronze", "AxeBronze", "MaceBronze" };
    private static readonly string[] SwampWeapons = { "SwordIron", "AxeIron", "MaceIron" };
    private static readonly string[] MountainWeapons = { "SwordSilver", "MaceSilver" };
    private static readonly string[] PlainsWeapons = { "SwordBlackmetal", "AxeBlackMetal", "MaceNeedle" };
    private static readonly string[] MistlandsWeapons = { "SwordMistwalker", "AxeJotunBane" };
    private static readonly string[] AshLandsWeapons = { "SwordNiedhogg" };
    private static readonly string[] MeadowsBows = { "Bow" };
    private static readonly string[] BlackForestBows = { "BowFineWood" };
    private static readonly string[] SwampBows = { "BowHuntsman" };
    private static readonly string[] MountainBows = { "BowDraugrFang" };
    private static readonly string[] MistlandsBows = { "BowSpineSnap" };

    public static bool IsBow(string weapon)
    {
      return weapon != null && weapon.StartsWith("Bow", StringComparison.Ordinal);
    }

    /// <summary>
    /// Rejects empty names and "MT_" names, and requires a family prefix. A name is then rejected
    /// if it contains any excluded word. For example, "Skeleton" passes, while "Draugr_Ranged"
    /// fails on "Ranged" and "GoblinShaman" fails on "Shaman".
    /// </summary>
    public static bool Eligible(string prefab)
    {
      if (string.IsNullOrEmpty(prefab) || prefab.StartsWith("MT_", StringComparison.Ordinal))
      {
        return false;
      }

      bool known = false;
      for (int i = 0; i < Families.Length && !known; i++)
      {
        known = prefab.StartsWith(Families[i], StringComparison.Ordinal);
      }
      if (!known)
      {
        return false;
      }

      for (int i = 0; i < Excluded.Length; i++)
      {
        if (prefab.IndexOf(Excluded[i], StringComparison.OrdinalIgnoreCase) >= 0)
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Deep North shares the Ash Lands pool. Ocean, 0 and any unlisted value get the Black Forest
    /// pool.
    /// </summary>
    public static string[] Pool(int biome)
    {
      switch (biome)
      {
        case Meadows: return MeadowsWeapons;
        case BlackForest: return BlackForestWeapons;
        case Swamp: return SwampWeapons;
        case Mountain: return MountainWeapons;
        case Plains: return PlainsWeapons;
        case Mistlands: return MistlandsWeapons;
        case AshLands:
        case DeepNorth: return AshLandsWeapons;
        default: return BlackForestWeapons;
      }
    }

    /// <summary>
    /// Plains uses the Mountain bow, and Ash Lands and Deep North use the Mistlands bow. Black
    /// Forest and all unlisted values share the default.
    /// </summary>
    public static string[] BowPool(int biome)
    {
      switch (biome)
      {
        case Meadows: return MeadowsBows;
        case Swamp: return SwampBows;
        case Mountain:
        case Plains: return MountainBows;
        case AshLands:
        case DeepNorth:
        case Mistlands: return MistlandsBows;
        default: return BlackForestBows;
      }
    }

    /// <summary>
    /// Black Forest gets "ArrowBronze" through the default branch, as do Ocean and 0.
    /// </summary>
    public static string Arrow(int biome)
    {
      switch (biome)
      {
        case Meadows: return "ArrowWood";
        case Swamp: return "ArrowIron";
        case Mountain: return "ArrowObsidian";
        case Plains: return "ArrowNeedle";
        case AshLands:
        case DeepNorth:
        case Mistlands: return "ArrowCarapace";
        default: return "ArrowBronze";
      }
    }

    public const int Meadows = 1;
    public const int Swamp = 2;
    public const int Mountain = 4;
    public const int BlackForest = 8;
    public const int Plains = 16;
    public const int AshLands = 32;
    public const int DeepNorth = 64;
    public const int Ocean = 256;
    public const int Mistlands = 512;

    /// <summary>
    /// The chain runs Ash Lands or Deep North, then Mistlands, Plains, Mountain, Swamp, Black
    /// Forest, Meadows and finally 0. Unlisted values such as Ocean jump to Black Forest. Callers
    /// stop on reaching Meadows instead of following it to 0.
    /// </summary>
    public static int Fallback(int biome)
    {
      switch (biome)
      {
        case AshLands:
        case DeepNorth: return Mistlands;
        case Mistlands: return Plains;
        case Plains: return Mountain;
        case Mountain: return Swamp;
        case Swamp: return BlackForest;
        case BlackForest: return Meadows;
        case Meadows: return 0;
        default: return BlackForest;
      }
    }

    /// <summary>
    /// Returns -1 for an empty or negative count. The uint casts keep negative seeds in range: seed
    /// -7 with count 3 becomes 4294967289 % 3 = 0.
    /// </summary>
    public static int Index(int seed, int count)
    {
      return count <= 0 ? -1 : (int)((uint)seed % (uint)count);
    }
  }
}
