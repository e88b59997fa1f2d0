/*
 * Maps a prefab name, role and agility flag to one of five creature natures, and each nature to a
 * fixed survival profile of dodge odds, hopping and a flee threshold. Names are checked by
 * case-insensitive prefix through TacticsRules.MatchesPrefix, in a set order. Chance scales a
 * profile's base odds by difficulty, and ShouldFlee decides the single flee from that profile's
 * threshold. All members are static and hold no state.
 */
using System;

namespace PRIRONOR.Monsters.Tactics;

/// <summary>
/// Self-preservation behaviour for every hostile monster: each kind fights the
/// way its body suggests. Agile beasts bound out of projectiles; heavies face
/// what comes and refuse to be routed; undead know no retreat; skulkers keep
/// their distance and step aside.
///
/// Pure rules only.
/// </summary>
public static class SurvivalNatureRules
{
    public const float DodgeCooldown = 2.5f;
    public const float RepositionCooldown = 5f;
    public const float FleeSeconds = 8f;
    public const float FleeDistance = 18f;
    public const float HopUp = 4.5f;
    public const float StepDistance = 2.5f;
    public const float StepSeconds = 0.6f;
    public const float BackOffDistance = 3.5f;
    public const float KinRadius = 25f;

    /// <summary>
    /// Checked before the beast, undead and skulker lists, so a name in this list is Heavy even
    /// when it would also match a later list, as GoblinBrute would match Goblin.
    /// </summary>
    private static readonly string[] HeavyPrefixes =
    {
        "Troll", "Lox", "Abomination", "Gjall", "Serpent", "Bjorn",
        "Unbjorn", "GoblinBrute", "Morgen", "FallenValkyrie"
    };

    private static readonly string[] BeastPrefixes =
    {
        "Wolf", "Fenring", "Ulv", "Asksvin", "Boar", "Neck", "Deer", "Lynx", "Volture"
    };

    private static readonly string[] UndeadPrefixes =
    {
        "Draugr", "Skeleton", "Ghost", "Wraith", "Charred", "BlobElite", "Blob", "Bonemaw"
    };

    private static readonly string[] SkulkerPrefixes =
    {
        "Greyling", "Greydwarf", "Goblin", "Seeker", "Tick", "Dverger", "Hatchling", "Surtling", "Imp"
    };

    public static CreatureNature For(string? prefab, CreatureRole role, bool agile)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return CreatureNature.Warrior;
        }

        // Caught first because SeekerBrute would otherwise match the skulker prefix Seeker; it
        // stays Warrior even when the role is Brute.
        if (prefab.StartsWith("SeekerBrute", StringComparison.OrdinalIgnoreCase))
        {
            return CreatureNature.Warrior;
        }

        // A Brute role alone is enough for Heavy, whatever the name.
        if (role == CreatureRole.Brute || TacticsRules.MatchesPrefix(prefab, HeavyPrefixes))
        {
            return CreatureNature.Heavy;
        }

        // The agile flag makes a creature a Beast whatever its name, unless it was already found
        // Heavy.
        if (agile || TacticsRules.MatchesPrefix(prefab, BeastPrefixes))
        {
            return CreatureNature.Beast;
        }

        if (TacticsRules.MatchesPrefix(prefab, UndeadPrefixes))
        {
            return CreatureNature.Undead;
        }

        if (TacticsRules.MatchesPrefix(prefab, SkulkerPrefixes))
        {
            return CreatureNature.Skulker;
        }

        // Example: Greydwarf_Elite matches no earlier list and becomes Skulker, while a name
        // matching none of the lists falls here as Warrior.
        return CreatureNature.Warrior;
    }

    public static SurvivalProfile Profile(CreatureNature nature)
    {
        switch (nature)
        {
            case CreatureNature.Heavy:
                // A FleeHealth of 0 turns fleeing off through ShouldFlee, and Reposition false
                // keeps the creature in place.
                return new SurvivalProfile { ProjectileDodge = 0f, CanHop = false, FleeHealth = 0f, Reposition = false };
            case CreatureNature.Beast:
                // Beast is the only nature given CanHop and a HopSpeed; the other profiles leave
                // HopSpeed unset.
                return new SurvivalProfile { ProjectileDodge = 0.55f, CanHop = true, HopSpeed = 7f, FleeHealth = 0.20f, Reposition = true };
            case CreatureNature.Undead:
                return new SurvivalProfile { ProjectileDodge = 0.15f, CanHop = false, FleeHealth = 0f, Reposition = false };
            case CreatureNature.Skulker:
                return new SurvivalProfile { ProjectileDodge = 0.35f, CanHop = false, FleeHealth = 0.25f, Reposition = true };
            default:
                return new SurvivalProfile { ProjectileDodge = 0.25f, CanHop = false, FleeHealth = 0f, Reposition = true };
        }
    }

    /// <summary>A reaction chance shaped by the world's difficulty.</summary>
    public static float Chance(float baseChance, MonsterDifficulty difficulty)
    {
        // Hard and any other value not listed keep the base chance.
        float multiplier = difficulty switch
        {
            MonsterDifficulty.Brutal => 1.5f,
            MonsterDifficulty.Normal => 0.5f,
            MonsterDifficulty.Off => 0f,
            _ => 1f
        };

        // Clamped to 0 to 0.9, so even Brutal leaves at least a 10% miss: Beast's 0.55 becomes
        // 0.825 on Brutal and 0.275 on Normal, and any base above 0.6 reaches the cap on Brutal.
        return Math.Min(0.9f, Math.Max(0f, baseChance * multiplier));
    }

    /// <summary>
    /// Flee is life insurance, not an exploit: it never applies to a named
    /// mini-boss, and it resolves once.
    /// </summary>
    public static bool ShouldFlee(SurvivalProfile profile, float health, float maximum, bool alreadyFled, bool miniBoss)
    {
        // The ratio is strict and health must be above zero, so a dead body never flees: with a
        // maximum of 100 and a threshold of 0.20, 19 flees and 20 does not. The maximum check
        // guards the division.
        return !miniBoss
            && !alreadyFled
            && profile.FleeHealth > 0f
            && maximum > 0f
            && health > 0f
            && health / maximum < profile.FleeHealth;
    }
}
