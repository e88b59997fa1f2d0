using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Kernel;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Orsted
{
    /// <summary>
    /// Pure rules for Orsted's fight: the phases, the standing orders, self-healing and the
    /// scores used to decide which power he casts next.
    /// </summary>
    public static class OrstedCombatRules
    {
        /// <summary>At or below 60% he enters phase 2.</summary>
        public const float PhaseTwoHealth = 0.60f;

        /// <summary>At or below 30% he enters phase 3.</summary>
        public const float PhaseThreeHealth = 0.30f;

        /// <summary>Divine touki shows only from here down, and only while fighting.</summary>
        public const float DivineToukiHealth = 0.50f;

        /// <summary>Rest between one power and the next, and between defensive maneuvers.</summary>
        public const float PauseBetweenPowers = 1.4f;
        public const float DodgeCooldown = 3.5f;

        /// <summary>Seconds between dragon gate casts.</summary>
        public const float GateCooldown = 14f;

        /// <summary>How often he may cure his leader and how often he may cure himself.</summary>
        public const float LeaderHealCooldown = 12f;
        public const float SelfHealCooldown = 15f;

        /// <summary>The leader is cured only below this share of health and within this range.</summary>
        public const float LeaderHealBelow = 0.50f;
        public const float LeaderHealRange = 22f;

        /// <summary>What one cure restores on the leader.</summary>
        public const float LeaderHealAmount = 75f;

        /// <summary>What one cure restores on himself.</summary>
        public const float SelfHealPerCast = 120f;

        /// <summary>Strict in a fight, lenient while ambling about.</summary>
        public const float SelfHealBelowInCombat = 0.60f;
        public const float SelfHealBelowCalm = 0.85f;

        /// <summary>
        /// He opens fire on whichever threat is most worth it within this radius, re-scored
        /// on this cadence.
        /// </summary>
        public const float TacticalRadius = 25f;
        public const float TacticalInterval = 0.75f;

        public const float RepeatPenalty = 0.4f;
        public const float BaseHealth = 25000f;
        public const float DamageMultiplier = 1.5f;

        /// <summary>Seconds between small moves while he is calm.</summary>
        public const float CalmMoveInterval = 25f;

        /// <summary>A few steps, nothing that reads as pursuit.</summary>
        public const float CalmMoveRange = 4f;

        /// <summary>Hostile strikes may be blocked this close and within this facing dot.</summary>
        public const float BlockRange = 4.5f;
        public const float BlockMinFacing = 0.35f;

        /// <summary>How long a raised guard lasts against a resolving hit.</summary>
        public const float BlockHoldSeconds = 0.7f;

        /// <summary>The swordsman stops on its third swing instead of spinning forever.</summary>
        public const int ComboHits = 3;

        /// <summary>
        /// Boundaries belong to the lower phase: 0.60 gives DragonGate and 0.30 gives GodSword.
        /// </summary>
        public static OrstedPhase PhaseFor(float healthPercentage)
        {
            if (healthPercentage > PhaseTwoHealth) return OrstedPhase.Unarmed;
            return healthPercentage > PhaseThreeHealth ? OrstedPhase.DragonGate : OrstedPhase.GodSword;
        }

        /// <summary>
        /// Phase number is the enum value plus one, so Unarmed is phase 1, assuming the enum starts
        /// at zero.
        /// </summary>
        public static int PhaseNumber(OrstedPhase phase) { return (int)phase + 1; }

        /// <summary>
        /// Phase 3 reuses DamageMultiplier, so changing that constant also changes phase-3
        /// aggression.
        /// </summary>
        public static float Aggression(int phase) { return phase == 3 ? DamageMultiplier : phase == 2 ? 1.2f : 1f; }

        /// <summary>
        /// Phase 1 reads RepeatPenalty, 0.4; changing that constant changes this chance too.
        /// </summary>
        public static float DodgeChance(int phase) { return phase == 2 ? 0.6f : phase == 1 ? RepeatPenalty : 0.8f; }

        /// <summary>
        /// Phase 2 reads BlockHoldSeconds, 0.7, and phase 3 reads SelfHealBelowCalm, 0.85, so those
        /// constants double as chances here.
        /// </summary>
        public static float BlockChance(int phase) { return phase <= 1 ? 0 : phase == 2 ? BlockHoldSeconds : SelfHealBelowCalm; }

        /// <summary>
        /// Phase 3 reuses PauseBetweenPowers, 1.4 seconds; earlier phases wait 1.8.
        /// </summary>
        public static float BlockCooldown(int phase) { return phase == 3 ? PauseBetweenPowers : 1.8f; }

        /// <summary>
        /// Phase 1 gives 0.4 through RepeatPenalty and phase 3 gives 0.7 through BlockHoldSeconds.
        /// </summary>
        public static float ComboSecondaryChance(int phase) { return phase == 2 ? 0.55f : phase == 1 ? RepeatPenalty : BlockHoldSeconds; }

        public static NpcMeleeTuning MeleeForPhase(int phase, float pursuitReach = 2f)
        {
            // The same chance is used for shield and weapon blocks.
            var chance = BlockChance(phase);
            return new NpcMeleeTuning
            {
                BlockRange = BlockRange,
                BlockMinFacing = BlockMinFacing,
                BlockChanceShield = chance,
                BlockChanceWeapon = chance,
                BlockHoldSeconds = BlockHoldSeconds,
                BlockCooldown = BlockCooldown(phase),
                ComboMaxHits = ComboHits,
                ComboSecondaryChance = ComboSecondaryChance(phase),
                PursuitReach = pursuitReach
            };
        }

        /// <summary>The second damage number shows only while he is fighting and wounded.</summary>
        public static bool ShowsDivineTouki(bool fighting, float healthPercentage) { return fighting && healthPercentage <= DivineToukiHealth; }

        /// <summary>
        /// Maps any stored int into range: zero or less is Hostile, 1 is Follow, 2 or more is
        /// Guard.
        /// </summary>
        public static OrstedOrder ClampOrder(int stored)
        {
            if (stored <= 0) return OrstedOrder.Hostile;
            return stored < 2 ? OrstedOrder.Follow : OrstedOrder.Guard;
        }

        /// <summary>Hostile never leaves the wild; alliance is the thing that has to be won.</summary>
        public static bool TryNextOrder(OrstedOrder current, bool seatClaimedByPlayer, out OrstedOrder next)
        {
            // Leaving Hostile is allowed only once the seat is claimed by a player; next is still
            // set to Follow when refused.
            if (current == OrstedOrder.Hostile) { next = OrstedOrder.Follow; return seatClaimedByPlayer; }
            // Recruited orders toggle between Follow and Guard and never return to Hostile.
            next = current == OrstedOrder.Follow ? OrstedOrder.Guard : OrstedOrder.Follow;
            return true;
        }

        /// <summary>How much health to restore on this cast, below the threshold only.</summary>
        public static float SelfHealAmount(float health, float maximum, bool inCombat, float perCast)
        {
            // A NaN input heals nothing.
            if (float.IsNaN(health) || float.IsNaN(maximum) || float.IsNaN(perCast)) return 0;
            // Nothing at zero health, at or above full, or with a non-positive per-cast amount.
            if (health <= 0 || maximum <= health || perCast <= 0) return 0;

            var threshold = inCombat ? SelfHealBelowInCombat : SelfHealBelowCalm;
            if (health / maximum >= threshold) return 0;

            var missing = maximum - health;
            // Never overheals: health 9900 of 10000 heals 100, not 120.
            return missing < perCast ? missing : perCast;
        }

        /// <summary>
        /// How badly a candidate shot is needed right now. The distance term fades with
        /// range; hunting his leader, targeting him, being a boss, level and missing health
        /// all add to it.
        /// </summary>
        public static float TacticalScore(float distance, bool huntsLeader, bool targetsMe, bool isBoss, int level, float healthPercentage)
        {
            // Example: 20 m away gives 4; past about 33 m the term turns negative.
            var score = 10 - distance * 0.3f;
            if (huntsLeader) score += 40;
            if (targetsMe) score += 8;
            if (isBoss) score += 25;
            // Level 1 adds nothing, each level above adds 6.
            score += (level - 1) * 6;
            // Reuses LeaderHealCooldown, 12, as the weight: a target at half health adds 6.
            score += (1 - healthPercentage) * LeaderHealCooldown;
            return score;
        }

        /// <summary>Physical strike, only up close.</summary>
        public static float DragonStrikeScore(float distance) { return distance <= 6 ? 3 : 0; }

        /// <summary>
        /// Sword wave, a middle step in: past the strike range. Scaled by his aggression.
        /// </summary>
        public static float FlyingSlashScore(float distance, float aggression) { return distance > 3 && distance <= 7 ? 2.5f * aggression : 0; }

        /// <summary>
        /// Stone bullet, the ranged staple. Worth more against a ranged target.
        /// </summary>
        public static float StoneBulletScore(float distance, bool targetRanged)
        {
            // Zero within 8 m and beyond 35 m; a ranged target scores DodgeCooldown, 3.5.
            if (distance <= 8 || distance > 35) return 0;
            return targetRanged ? DodgeCooldown : 2.5f;
        }

        /// <summary>
        /// Getting onto the target, most of all when it is ranged.
        /// </summary>
        public static float QuickStepScore(float distance, bool targetRanged)
        {
            // Only between 7 and 25 m, the gap between melee and long range.
            if (distance <= 7 || distance > 25) return 0;
            return targetRanged ? 4 : 1.5f;
        }

        /// <summary>Only up close; a cast across the field would miss and burn the cooldown.</summary>
        public static float DragonGodSwordScore(int phase, float distance)
        {
            // Reuses LeaderHealCooldown as the range, so only within 12 m in phase 3.
            return phase == 3 && distance <= LeaderHealCooldown ? 5 : 0;
        }
    }
}
