/*
 * Static rules for squad tactics. Classify turns a hostile creature into a role, and Profile maps
 * a difficulty to shared reaction odds and attacker limits. ChooseFormation and OrderFor turn
 * counts of roles into a formation and a per-member order. AttackPriority and CommittedPriority
 * produce the scores that PickAttackers ranks against the limit from MaxAttackers. Angles are
 * degrees, kept in [0, 360) by Wrap and compared through the signed Delta.
 */
using System;
using PRIRONOR.Foundation.Public.Npc;

namespace PRIRONOR.Monsters.Tactics;

/// <summary>Reaction odds and squad limits for one difficulty.</summary>
public sealed class DifficultyProfile
{
    public float ParryChance;     // block when an attacker winds up
    public float DodgeChance;     // sidestep an attack
    public float ReactionCooldown;   // seconds between reactions
    public int MaxAttackers;    // simultaneous attackers, 0 = off
    public bool Flank;          // may circle to the player's side
    public bool ReactToPlayer;  // pack reacts to the player's bow and low health
    public float RetreatHealth;   // 0 = never retreats

    /// <summary>
    /// The Off profile leaves every field at zero, so it is the only shown profile that is
    /// disabled; MaxAttackers and ChooseFormation then return 0 and None.
    /// </summary>
    public bool Enabled => MaxAttackers > 0;
}

public static class TacticsRules
{
    public const float BruteHealth = 500f;
    public const float PackCallRadius = 20f;
    public const float PackCallSightFactor = 1.25f;
    public const float PackCallMinSight = 20f;
    public const float RingRadius = 3.6f;
    public const float FlankRadius = 2.4f;
    public const float ArcherDistance = 14f;
    public const float ArcherTooClose = 6f;
    public const float CommitSeconds = 6f;
    public const float RelaySeconds = 0.9f;
    public const float RelayPenalty = 200f;
    public const float FlankGiveUpSeconds = 4f;
    public const float ArcherRepositionDistance = 6f;
    public const float FacingAnchorDegrees = 60f;
    public const float FacingAnchorSeconds = 4f;
    public const float RetreatDistance = 22f;
    public const float RetreatMaxSeconds = 9f;
    public const float HesitateSeconds = 2f;
    public const float BlockHoldSeconds = 0.7f;
    public const float DodgeSeconds = 0.45f;
    public const float BlockRange = 4f;
    public const float BlockMinFacing = 0.5f;
    public const float EvasionSeconds = 0.65f;
    public const float EvasionDistance = 2.5f;
    public const float CalloutCooldown = 20f;

    public static int MaxCombo(bool miniBoss, int level, bool agileBeast, bool armedHumanoid, MonsterDifficulty difficulty)
    {
        // A named mini-boss, a high-level body or an agile beast gets its whole moveset.
        if (miniBoss || level >= 3 || agileBeast)
        {
            return 3;
        }

        // Compares enum values, so every difficulty declared at or after Hard qualifies. Example:
        // an armed level-2 body on Normal gets 3, and a level-1 body on Normal gets 2.
        if (armedHumanoid && (difficulty >= MonsterDifficulty.Hard || (difficulty == MonsterDifficulty.Normal && level >= 2)))
        {
            return 3;
        }

        return 2;
    }

    /// <summary>
    /// Profile returns these same static instances, so a caller that changes a field changes it for
    /// every later caller.
    /// </summary>
    private static readonly DifficultyProfile Off = new();

    private static readonly DifficultyProfile Normal = new()
    {
        ParryChance = 0.15f,
        DodgeChance = 0.10f,
        ReactionCooldown = 6f,
        MaxAttackers = 2,
        Flank = false,
        ReactToPlayer = false,
        RetreatHealth = 0.25f
    };

    private static readonly DifficultyProfile Hard = new()
    {
        ParryChance = 0.25f,
        DodgeChance = 0.20f,
        ReactionCooldown = 4f,
        MaxAttackers = 2,
        Flank = true,
        ReactToPlayer = true,
        RetreatHealth = 0.25f
    };

    private static readonly DifficultyProfile Brutal = new()
    {
        ParryChance = 0.35f,
        DodgeChance = 0.30f,
        ReactionCooldown = 3f,
        MaxAttackers = 3,
        Flank = true,
        ReactToPlayer = true,
        RetreatHealth = 0.25f
    };

    public static DifficultyProfile Profile(MonsterDifficulty difficulty)
    {
        return difficulty switch
        {
            MonsterDifficulty.Normal => Normal,
            MonsterDifficulty.Hard => Hard,
            MonsterDifficulty.Brutal => Brutal,
            _ => Off
        };
    }

    public static bool MatchesPrefix(string? prefab, string[]? prefixes)
    {
        if (string.IsNullOrEmpty(prefab) || prefixes == null)
        {
            return false;
        }

        for (int i = 0; i < prefixes.Length; i++)
        {
            string? prefix = prefixes[i];
            // Empty entries are skipped because StartsWith with an empty prefix is true for every
            // name.
            if (!string.IsNullOrEmpty(prefix) && prefab.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static bool LooksRanged(string? prefab)
    {
        // Unlike MatchesPrefix, this finds the word anywhere in the name, ignoring case.
        return !string.IsNullOrEmpty(prefab)
               && (prefab.IndexOf("Archer", StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.IndexOf("Ranged", StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.IndexOf("Mage", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static bool LooksSupport(string? prefab)
    {
        return !string.IsNullOrEmpty(prefab) && prefab.IndexOf("Shaman", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static CreatureRole Classify(string? prefab, bool armedHumanoid, bool hasShield, float baseHealth, bool flying, bool hostileMonster)
    {
        if (!hostileMonster || string.IsNullOrEmpty(prefab))
        {
            return CreatureRole.None;
        }

        // Flying is decided before the shaman and name checks, so a flying shaman is Aerial.
        if (flying)
        {
            return CreatureRole.Aerial;
        }

        if (ShamanPowerRules.IsShaman(prefab))
        {
            return CreatureRole.Support;
        }

        if (armedHumanoid)
        {
            if (LooksSupport(prefab))
            {
                return CreatureRole.Support;
            }

            if (LooksRanged(prefab))
            {
                return CreatureRole.Archer;
            }

            // Size is decided first: a large body that carries a shield is still a brute.
            if (baseHealth >= BruteHealth)
            {
                return CreatureRole.Brute;
            }

            return hasShield ? CreatureRole.Shield : CreatureRole.Skirmisher;
        }

        // The threshold is inclusive: an unarmed body with base health 500 is a Brute, and one
        // with 499 is Pack.
        return baseHealth >= BruteHealth ? CreatureRole.Brute : CreatureRole.Pack;
    }

    public static bool CanBlock(CreatureRole role)
    {
        // Only these two roles ever get a block chance from Tuning.
        return role is CreatureRole.Shield or CreatureRole.Skirmisher;
    }

    public static bool CanSidestep(CreatureRole role, bool agileBeast)
    {
        // A Pack member sidesteps only when it is an agile beast; Shield and Brute never sidestep.
        return role == CreatureRole.Skirmisher
               || role == CreatureRole.Archer
               || role == CreatureRole.Support
               || (role == CreatureRole.Pack && agileBeast);
    }

    public static bool CanRetreat(CreatureRole role, bool miniBoss)
    {
        // Heavy, shielded and flying roles hold their ground, and a named mini-boss never
        // retreats.
        return !miniBoss && role != CreatureRole.None && role != CreatureRole.Shield && role != CreatureRole.Brute && role != CreatureRole.Aerial;
    }

    /// <summary>
    /// Picks the formation around a player.
    /// </summary>
    public static Formation ChooseFormation(int shields, int archers, int skirmishers, int pack, int brutes, DifficultyProfile? profile)
    {
        if (profile == null || !profile.Enabled)
        {
            return Formation.None;
        }

        // Brutes count toward the minimum of two but no rule below picks a formation for them, so
        // two brutes alone give None.
        int total = shields + archers + skirmishers + pack + brutes;
        if (total < 2)
        {
            return Formation.None;
        }

        // Checked first, so a shield with an archer forms a line even when flanking is allowed.
        if (shields >= 1 && archers >= 1)
        {
            return Formation.ShieldLine;
        }

        if (profile.Flank && skirmishers >= 2)
        {
            return Formation.Flank;
        }

        // Example: on Normal, 2 skirmishers and 1 pack give Encircle, but 2 skirmishers alone give
        // None because Normal cannot flank.
        if (pack + skirmishers >= 3)
        {
            return Formation.Encircle;
        }

        // On Hard or Brutal, 1 skirmisher and 1 pack still flank.
        if (profile.Flank && skirmishers + pack >= 2)
        {
            return Formation.Flank;
        }

        return Formation.None;
    }

    /// <summary>Normal: 2. Hard: 2 with flanking. Brutal: 3 with flanking. The player's bow or low health may raise it by one.</summary>
    public static int MaxAttackers(DifficultyProfile? profile, bool playerUsesBow, bool playerLowHealth)
    {
        if (profile == null || !profile.Enabled)
        {
            return 0;
        }

        int max = profile.MaxAttackers;
        if (profile.ReactToPlayer && (playerUsesBow || playerLowHealth))
        {
            // Normal never reacts to the player and stays at 2; Hard can rise to 3 and Brutal to
            // 4.
            max += 1;
        }

        return max;
    }

    /// <summary>
    /// Degrees for a member in the ring: spaced out around the player,
    /// starting behind him.
    /// </summary>
    public static float RingAngle(int index, int count, float playerFacing)
    {
        if (count <= 0)
        {
            return Wrap(playerFacing + 180f);
        }

        // The multiply is done in float because 360f comes first. Example: count 4 with facing 0
        // gives 180, 270, 0 and 90, so index 0 stands behind the player.
        return Wrap(playerFacing + 180f + (360f * index / count));
    }

    /// <summary>Degrees for the ring point on the player's real left or right side.</summary>
    public static float FlankAngle(int index, float playerFacing)
    {
        // The pattern repeats every three members. A negative index leaves a negative remainder
        // and falls to the default, the point behind.
        switch (index % 3)
        {
            case 0:
                return Wrap(playerFacing + 110f);
            case 1:
                return Wrap(playerFacing - 110f);
            default:
                return Wrap(playerFacing + 180f);
        }
    }

    /// <summary>
    /// Lower wins. A member closer to the player's blind angle beats one closer
    /// by distance; a blocking player pushes members onto the side he is not watching.
    /// </summary>
    public static float AttackPriority(float memberAngle, float playerFacing, float distance, bool playerBlocks, bool reactToPlayer)
    {
        // Angle distance from the point behind the player, from 0 to 180.
        float blind = Math.Abs(Delta(memberAngle, Wrap(playerFacing + 180f)));
        float side = reactToPlayer && playerBlocks ? EvasionDistance : 1f;
        // Example: a member right behind at 3 m scores 0 + 18 = 18, and one straight ahead at 1 m
        // scores 180 + 6 = 186. When the player blocks and the profile reacts to him, the angle
        // term is scaled by EvasionDistance (2.5), so that frontal member scores 456.
        return blind * side + (distance * 6f);
    }

    /// <summary>
    /// Writes the attacker flags: at most maxAttackers true, the rest held off.
    /// Winners are the lowest priorities.
    /// </summary>
    public static void PickAttackers(float[] priority, int count, int max, bool[] attack)
    {
        for (int i = 0; i < count; i++)
        {
            // Only the first count flags are cleared; both arrays must hold at least count
            // entries.
            attack[i] = false;
        }

        // A negative max picks no one, and a max above count picks everyone.
        int allowed = Math.Min(Math.Max(0, max), count);
        for (int pick = 0; pick < allowed; pick++)
        {
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                // The strict comparison gives a tie to the lowest index. Each pass scans every
                // member, so the cost is allowed times count.
                if (!attack[i] && (best < 0 || priority[i] < priority[best]))
                {
                    best = i;
                }
            }

            if (best < 0)
            {
                break;
            }

            attack[best] = true;
        }
    }

    public static SquadOrder OrderFor(Formation formation, CreatureRole role, bool attacking, bool hesitating)
    {
        if (hesitating)
        {
            return SquadOrder.Hesitate;
        }

        // These roles engage in every formation; only hesitation overrides them.
        if (role == CreatureRole.Brute || role == CreatureRole.Shield || role == CreatureRole.Support || role == CreatureRole.Aerial)
        {
            return SquadOrder.Engage;
        }

        switch (formation)
        {
            case Formation.ShieldLine:
                return role == CreatureRole.Archer ? SquadOrder.HoldLine : SquadOrder.Engage;
            case Formation.Flank:
                if (role == CreatureRole.Archer)
                {
                    return SquadOrder.HoldLine;
                }

                // Within a flank only the picked attackers circle to the side; the rest engage
                // directly.
                return attacking ? SquadOrder.Flank : SquadOrder.Engage;
            case Formation.Encircle:
                return role == CreatureRole.Archer ? SquadOrder.HoldLine : SquadOrder.Engage;
            default:
                // With no formation, archers engage like everyone else instead of holding.
                return SquadOrder.Engage;
        }
    }

    /// <summary>
    /// The player's facing quantised: only re-anchor when it clearly turned or
    /// the anchor has gone stale, so rings do not jitter every frame.
    /// </summary>
    public static bool ShouldMoveFacingAnchor(float anchor, float current, float now, float anchoredAt)
    {
        // Delta takes the short way round, so an anchor of 350 and a facing of 10 differ by 20
        // degrees, not 340.
        return Math.Abs(Delta(current, anchor)) > FacingAnchorDegrees || now - anchoredAt > FacingAnchorSeconds;
    }

    /// <summary>
    /// A committed member keeps his slot first; one who just attacked and is
    /// relaying is pushed far back.
    /// </summary>
    public static float CommittedPriority(float basePriority, bool committed, bool justAttacked)
    {
        if (committed)
        {
            // Scores from AttackPriority are never negative for a non-negative distance, so -1
            // puts a committed member ahead of all of them.
            return -1f;
        }

        // Example: a member scoring 18 that just attacked ranks at 218, behind nearly any member
        // still waiting.
        return justAttacked ? basePriority + RelayPenalty : basePriority;
    }

    public static bool HasOpportunity(float distance, float reach, bool canSee)
    {
        // Reach counts as at least 1.5, and a NaN reach as 0, plus 0.5 of slack: a reach of 2
        // allows 2.5 m, and a reach of 1 allows 2.0 m.
        return canSee && !float.IsNaN(distance) && distance <= Math.Max(1.5f, float.IsNaN(reach) ? 0f : reach) + 0.5f;
    }

    public static bool ShouldBlock(
        CreatureRole role,
        float distance,
        float attackerFacingDot,
        bool secondaryAttack,
        bool cooldownReady,
        float roll,
        float chance)
    {
        if (!CanBlock(role) || secondaryAttack || !cooldownReady)
        {
            return false;
        }

        // A dot of 0.5 is cos 60°, so with unit vectors it admits an attacker up to 60 degrees
        // off; the 4 m range is inclusive.
        if (distance > BlockRange || attackerFacingDot < BlockMinFacing)
        {
            return false;
        }

        // With roll drawn from [0, 1), this succeeds with probability chance.
        return roll < chance;
    }

    public static bool ShouldDodge(bool canSidestep, float distance, bool cooldownReady, float roll, float chance)
    {
        // Sidestep range is EvasionDistance plus 2, so 4.5 m inclusive.
        return canSidestep && cooldownReady && distance <= EvasionDistance + 2f && roll < chance;
    }

    /// <summary>Retreat below its health threshold, at most once, and only where retreat is allowed.</summary>
    public static bool ShouldRetreat(float health, float maxHealth, float threshold, bool alreadyRetreated, bool canRetreat)
    {
        // Unlike ShouldFlee, health is not required to be above zero. Example: with a maximum of
        // 100 and a threshold of 0.25, 24 retreats and 25 does not.
        return canRetreat && !alreadyRetreated && maxHealth > 0f && health / maxHealth < threshold;
    }

    /// <summary>
    /// A predator camouflages while it stalks a target at middle range: never
    /// mid-strike, while staggering, or right after acting.
    /// </summary>
    public static bool ShouldCamouflage(bool isPredator, bool hasTarget, bool inAttack, bool staggering, float distance, float timeSinceAction)
    {
        if (!isPredator || !hasTarget || inAttack || staggering)
        {
            return false;
        }

        if (float.IsNaN(distance) || float.IsNaN(timeSinceAction))
        {
            return false;
        }

        // Both bounds are inclusive: from the 3.6 m ring radius out to 24 m, and only after 2.2 s
        // without acting.
        return distance >= RingRadius && distance <= 24f && timeSinceAction >= 2.2f;
    }

    public static NpcMeleeTuning Tuning(DifficultyProfile? profile, CreatureRole role, bool agileBeast, bool backstep, float reach = 2f)
    {
        if (profile == null)
        {
            // A null profile gives the default tuning. The Off profile is not null and still fills
            // every field, with zero chances and cooldowns.
            return default;
        }

        bool blocker = CanBlock(role);
        bool mover = CanSidestep(role, agileBeast);

        // Dodge odds go only to roles that can sidestep and block odds only to roles that can
        // block; both reactions share the profile's one cooldown.
        return new NpcMeleeTuning
        {
            DodgeChance = mover ? profile.DodgeChance : 0f,
            DodgeCooldown = profile.ReactionCooldown,
            DodgeSeconds = EvasionSeconds,
            DodgeDistance = EvasionDistance,
            DodgeBackstep = backstep,
            BlockChanceShield = blocker ? profile.ParryChance : 0f,
            BlockChanceWeapon = blocker ? profile.ParryChance : 0f,
            BlockRange = BlockRange,
            BlockMinFacing = BlockMinFacing,
            BlockHoldSeconds = BlockHoldSeconds,
            BlockCooldown = profile.ReactionCooldown,
            PursuitReach = reach,
            PursuitCanJump = false,
            RetreatAt = profile.RetreatHealth,
            RetreatSeconds = RetreatMaxSeconds,
            RetreatDistance = RetreatDistance
        };
    }

    /// <summary>A habit drifts toward what the player does, without snapping.</summary>
    public static float Habit(float current, bool sample, float alpha)
    {
        // Moves a fraction alpha, clamped to 0 to 1, of the way toward 1 for a true sample or 0
        // for a false one. Example: at 0.5 with alpha 0.2, true gives 0.6 and false gives 0.4.
        return current + Math.Max(0f, Math.Min(1f, alpha)) * ((sample ? 1f : 0f) - current);
    }

    public static bool CalloutReady(float now, float lastCallout)
    {
        return now - lastCallout >= CalloutCooldown;
    }

    public static float Wrap(float a)
    {
        a %= 360f;
        // C#'s remainder keeps the sign of the dividend, so -30 stays -30 and is shifted to 330;
        // 725 becomes 5.
        return a < 0f ? a + 360f : a;
    }

    public static float Delta(float a, float b)
    {
        float d = Wrap(a - b);
        // Signed shortest turn in (-180, 180]. Example: Delta(10, 350) is 20, and Delta(350, 10)
        // is -20.
        return d > 180f ? d - 360f : d;
    }
}
