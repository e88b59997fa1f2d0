/*
 * Holds the pure Tōki rules (boss caps, effort per hit, body and dominion levels, nightly
 * assimilation, mobility) together with stores that keep progress as invariant-culture strings in
 * a synced string dictionary, plus Harmony patches for relaxed swimming. Training feeds
 * AddTrainingEffort and the per-source counters. A night's values then go through
 * ConsolidateAwakeningEffort, TryAwaken and AssimilateNight. AssimilateNight resets DailyEffort to
 * 0, so consolidation has to read it first or that day's effort is lost. Every read parses
 * defensively, and missing, malformed or non-finite text falls back to a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Touki.Kernel;
using PRIRONOR.Touki.Resources;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    /// <summary>
    /// Pure unlock rules. Boss milestones cap the level; combat and hunting give bounded effort.
    /// </summary>
    public static class ToukiMilestoneRules
    {
        public const int ElderLevel = 4;
        public const int BonemassLevel = 6;
        public const int YagluthLevel = 8;
        public const int QueenLevel = 10;

        public const float CombatEffortPerDamage = 0.5f;
        public const float CombatEffortPerHit = 25f;
        public const float HuntEffortPerHealth = 0.5f;
        public const float HuntEffortMinimum = 10f;
        public const float HuntEffortMaximum = 400f;

        /// <summary>
        /// Checks bosses in order, and the first undefeated one sets the cap one below its level.
        /// With Elder and Bonemass defeated but not Yagluth the cap is 7. Without the Elder it
        /// stays 3 even if later bosses are defeated.
        /// </summary>
        public static int Cap(ToukiMilestones m)
        {
            if (!m.ElderDefeated) return 3;
            if (!m.BonemassDefeated) return 5;
            if (!m.YagluthDefeated) return 7;
            if (!m.QueenDefeated) return 9;
            return QueenLevel;
        }

        /// <summary>
        /// Only the boss levels gate themselves: GateFor(6) is 6 and GateFor(5) is 0.
        /// </summary>
        public static int GateFor(int targetLevel)
        {
            switch (targetLevel)
            {
                // These literals duplicate ElderLevel, BonemassLevel and YagluthLevel and do not
                // follow changes to those constants.
                case 4:
                case 6:
                case 8:
                case QueenLevel:
                    return targetLevel;
                default:
                    return 0;
            }
        }

        /// <summary>50% of damage dealt, capped per hit; NaN/infinite damage contributes nothing.</summary>
        public static float CombatEffort(float damage)
        {
            if (float.IsNaN(damage) || float.IsInfinity(damage) || damage <= 0f)
                return 0f;
            // Damage 30 gives 15, and damage 80 gives 40, cut down to the per-hit cap of 25.
            return Math.Min(CombatEffortPerHit, damage * CombatEffortPerDamage);
        }

        /// <summary>50% of max health, clamped; NaN/infinite health contributes nothing.</summary>
        public static float HuntEffort(float maxHealth)
        {
            if (float.IsNaN(maxHealth) || float.IsInfinity(maxHealth) || maxHealth <= 0f)
                return 0f;
            // Max health 10 gives 5, raised to 10; 200 gives 100; 1000 gives 500, cut to 400.
            return Math.Max(HuntEffortMinimum, Math.Min(HuntEffortMaximum, maxHealth * HuntEffortPerHealth));
        }
    }

    /// <summary>
    /// Mortal arts earned through training.
    /// </summary>
    public static class ToukiArtRules
    {
        public const int BreathLevel = 2;
        public const int GuardLevel = 3;
        public const int StrikeLevel = 4;
        public const int IronSkinLevel = 7;
        public const int ChainedStepLevel = 8;
        public const int GreaterRoarLevel = 9;

        public const float BreathStaminaRegen = 1.15f;      // +15% recovery
        public const float GuardBlockStamina = 0.8f;        // -20% block stamina
        public const float IronSkinDamageTaken = 0.9f;      // -10% damage taken
        public const float StrikeDamage = 1.3f;             // +30%
        public const float StrikeStagger = 2f;              // +100%
        public const float StrikeCharge = 10f;
        public const float StrikeMana = 15f;
        public const float StrikeCooldown = 8f;
        public const float StrikeWindow = 6f;
        public const float GreaterRoarRadius = 2f;
        public const float CarryFraction = 0.8f;            // heavy above 80% of the limit
        public const float CarryEffortPerSecond = 2f;

        public static bool Has(int level, int required) => level >= required;

        /// <summary>
        /// From level 8 the recovery is free when previousSteps is even (0, 2, 4…), so every other
        /// step costs nothing; previousSteps 3 gives false.
        /// </summary>
        public static bool FreeRecovery(int level, int previousSteps) =>
            level >= ChainedStepLevel && previousSteps % 2 == 0;

        /// <summary>
        /// A limit of 300 makes loads above 240 heavy. A NaN or non-positive limit never counts as
        /// heavy.
        /// </summary>
        public static bool IsHeavyLoad(float weight, float limit) =>
            !float.IsNaN(weight) && !float.IsNaN(limit) && limit > 0f && weight > limit * CarryFraction;
    }

    /// <summary>
    /// Per-source effort counters kept in the player's synced data.
    /// </summary>
    public static class ToukiMilestoneStore
    {
        /// <summary>
        /// Same prefix as ToukiProgressionStore, so the two stores share one key namespace in the
        /// synced data.
        /// </summary>
        private const string Prefix = "PRIRONOR.Touki.v2.Progress.";
        /// <summary>
        /// Indexed by (int)ToukiEffortSource, so the array order must match that enum's values; a
        /// value beyond index 4 throws.
        /// </summary>
        private static readonly string[] SourceKeys =
        {
            Prefix + "Effort.Stamina", Prefix + "Effort.Damage", Prefix + "Effort.Carry",
            Prefix + "Effort.Combat", Prefix + "Effort.Hunt"
        };

        public static float SourceEffort(IDictionary<string, string> data, ToukiEffortSource source)
        {
            // A missing key, unparseable text or a non-finite value counts as 0, and a negative
            // stored value is raised to 0 on return.
            if (data == null || !data.TryGetValue(SourceKeys[(int)source], out string raw) ||
                !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
                float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0f;
            }
            return Math.Max(0f, value);
        }

        public static void AddSourceEffort(IDictionary<string, string> data, ToukiEffortSource source, float amount)
        {
            if (data == null || float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return;
            // The total is capped at 100000000 and stored with at most two decimals, so an
            // addition under 0.005 can round away, e.g. 10 + 0.004 is stored as "10".
            float value = Math.Min(100000000f, SourceEffort(data, source) + amount);
            data[SourceKeys[(int)source]] = value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public static void ClearSources(IDictionary<string, string> data)
        {
            if (data == null) return;
            // Removes the keys instead of zeroing them; SourceEffort reads missing keys as 0
            // anyway.
            for (int i = 0; i < SourceKeys.Length; i++) data.Remove(SourceKeys[i]);
        }
    }

    /// <summary>
    /// Admin settings for the passive Tōki running, jumping and swimming bonuses.
    /// </summary>
    internal static class ToukiMobilityConfig
    {
        private static ConfigEntry<float> _runBase, _runPerStrength;
        private static ConfigEntry<float> _jumpBase, _jumpPerStrength;
        private static ConfigEntry<float> _swimBase, _swimPerStrength;
        private static ConfigEntry<float> _intensity;

        internal static float RunBonus(Player p) => Bonus(p, _runBase, _runPerStrength);
        internal static float JumpBonus(Player p) => Bonus(p, _jumpBase, _jumpPerStrength);
        internal static float SwimBonus(Player p) => Bonus(p, _swimBase, _swimPerStrength);

        /// <summary>
        /// Yields 0 for a null player, no running plugin instance, or entries not yet bound, so
        /// callers never read an entry before Bind.
        /// </summary>
        private static float Bonus(Player p, ConfigEntry<float> initial, ConfigEntry<float> growth) =>
            p == null || MTToukiPlugin.Current == null || initial == null || growth == null || _intensity == null
                ? 0f
                : ToukiMobilityRules.Bonus(ToukiState.IsAwakenedFor(p), ToukiState.GetLevel(p),
                    initial.Value, growth.Value, _intensity.Value);

        internal static void Bind(ConfigFile config)
        {
            _runBase = config.Bind("Passive Mobility", "RunBase", 0.1f,
                ToukiServerConfig.Admin("Base passive running bonus from Tōki level 6; scaled by the awakening factor (0.6)."));
            _runPerStrength = config.Bind("Passive Mobility", "RunPerStrength", 0.01f,
                ToukiServerConfig.Admin("Passive running bonus per point of the original Tōki strength curve."));
            _jumpBase = config.Bind("Passive Mobility", "JumpBase", 0.05f,
                ToukiServerConfig.Admin("Base passive jump impulse bonus from Tōki level 6; scaled by the awakening factor (0.6)."));
            _jumpPerStrength = config.Bind("Passive Mobility", "JumpPerStrength", 0.015f,
                ToukiServerConfig.Admin("Passive jump impulse bonus per point of the original Tōki strength curve."));
            _swimBase = config.Bind("Passive Mobility", "SwimBase", 0.5f,
                ToukiServerConfig.Admin("Base passive swimming bonus from Tōki level 6; scaled by the awakening factor (0.6)."));
            _swimPerStrength = config.Bind("Passive Mobility", "SwimPerStrength", 0.08f,
                ToukiServerConfig.Admin("Passive swimming bonus per point of the original Tōki strength curve."));
            // Multiplies the whole bonus, so 0 turns passive mobility off and 1 applies it fully.
            _intensity = config.Bind("Passive Mobility", "Intensity", 1f,
                ToukiServerConfig.Admin("Original Tōki mobility intensity: 1 anime, 0.75 heroic, 0.5 balanced, 0.3 realistic.",
                    new AcceptableValueRange<float>(0f, 1f)));
        }
    }

    /// <summary>
    /// Passive mobility from level 6 for awakened players, scaled by the configured intensity,
    /// and one extra jump while a mantle is active and the player is airborne.
    /// </summary>
    public static class ToukiMobilityRules
    {
        public const float AirJumpCost = 8f;
        public const int RequiredLevel = 6;

        public static bool Unlocked(bool awakened, int level) => awakened && level >= RequiredLevel;
        /// <summary>
        /// Level 1 gives 1.2, 3 gives 3.2, 4 jumps to 4.6, 6 gives 8.24 and 10 gives 15.52; levels
        /// above 10 count as 10, and 0 or below gives 0.
        /// </summary>
        public static float Strength(int level) => level <= 0 ? 0f : level >= 4
            ? 4.6f + ((Math.Min(level, 10) - 4) * 1.82f) : 1.2f + (level - 1);
        /// <summary>
        /// Run at level 6 with defaults 0.1, 0.01 and intensity 1 gives 0.1×0.6 + 8.24×0.01 =
        /// 0.1424. Below level 6 or unawakened it gives 0.
        /// </summary>
        public static float Bonus(bool awakened, int level, float baseBonus, float perStrength, float intensity) =>
            Unlocked(awakened, level) ? (baseBonus * 0.6f + Strength(level) * perStrength) * intensity : 0f;

        /// <summary>
        /// Also requires a positive ToukiMasteryRules.MantlePower; the caller tracks used so only
        /// one air jump happens per airborne stretch.
        /// </summary>
        public static bool CanAirJump(bool awakened, int level, bool mantleActive, bool used,
            bool grounded, bool swimming) =>
            Unlocked(awakened, level) && ToukiMasteryRules.MantlePower(awakened, level, mantleActive) > 0f &&
            !used && !grounded && !swimming;
        /// <summary>
        /// Level 4 multiplies jump force by 1.2 and level 10 by 1.5; higher levels count as 10.
        /// </summary>
        public static float AirJumpImpulse(int level, float jumpForce) =>
            jumpForce * (1f + Math.Min(10, level) * 0.05f);
    }

    /// <summary>
    /// The Tōki progression rules. Everything here is pure (no Unity).
    ///
    ///  Dominion  -> how far the lineage can pass TODAY  -> LevelFromDominion(dominion)
    ///  Body      -> can the body TAKE that level        -> BodyCap(bodyLevel)
    ///  Awakening -> one-time total effort threshold     -> AwakeningProgress()
    ///  Sleep     -> levels gained in one night          -> LevelsTonight() / AssimilatedLevel()
    /// </summary>
    public static class ToukiProgressionRules
    {
        /// <summary>Body needed to support level 10.</summary>
        public const float FullBody = 80f;
        /// <summary>Body points per supported level below 10.</summary>
        public const float BodyPerLevel = 8f;

        /// <summary>
        /// Each skill is clamped to 0..100 and combined into four groups, and each weight is
        /// clamped to 0..1 and divided by the weights' sum. With groups 40, 30, 20 and 10 and the
        /// default weights, Total is 12 + 7.5 + 4 + 2.5 = 26. Melee 50 with blocking 25 gives
        /// Combat 40.
        /// </summary>
        public static ToukiBodyBreakdown CalculateBodyLevel(float melee, float blocking, float run, float jump, float swim,
            float ranged, float sneak, float bestWork, float secondBestWork,
            float combatWeight = 0.3f, float movementWeight = 0.25f,
            float dexterityWeight = 0.2f, float workWeight = 0.25f)
        {
            var result = new ToukiBodyBreakdown
            {
                Combat = 0.6f * ClampSkill(melee) + 0.4f * ClampSkill(blocking),
                Movement = (ClampSkill(run) + ClampSkill(jump) + ClampSkill(swim)) / 3f,
                Dexterity = (ClampSkill(ranged) + ClampSkill(sneak)) / 2f,
                Labor = (ClampSkill(bestWork) + ClampSkill(secondBestWork)) / 2f
            };
            float totalWeight = ClampWeight(combatWeight) + ClampWeight(movementWeight) +
                ClampWeight(dexterityWeight) + ClampWeight(workWeight);
            // The group scores are already filled, so the caller still gets the breakdown while
            // Total stays at its default 0.
            if (totalWeight <= 0f) return result; // All weights zero => total 0

            result.Total = (ClampWeight(combatWeight) * result.Combat +
                ClampWeight(movementWeight) * result.Movement +
                ClampWeight(dexterityWeight) * result.Dexterity +
                ClampWeight(workWeight) * result.Labor) / totalWeight;
            // Clamped again because the weighted average is the value compared against body
            // thresholds elsewhere.
            result.Total = ClampSkill(result.Total);
            return result;
        }

        // Thresholds: 0 pts at I, 8 at II, 18 at III, 28 at IV,
        // 38 at V, 50 at VI, 62 at VII, 74 at VIII, 86 at IX and 100 at X.
        private static readonly float[] DominionThresholds =
            { 0f, 8f, 18f, 28f, 38f, 50f, 62f, 74f, 86f, 100f };

        /// <summary>Dominion level (I..X) from accumulated dominion. NaN/negative -> I.</summary>
        public static int LevelFromDominion(float dominion)
        {
            if (float.IsNaN(dominion) || float.IsInfinity(dominion)) return 1;
            int level = 1;
            for (int i = 0; i < DominionThresholds.Length; i++)
            {
                // Walks the ascending thresholds and keeps the last one reached. Dominion 55
                // passes 50 (index 5) and stops at 62, giving 6. A negative value breaks at index
                // 0, leaving 1.
                if (dominion < DominionThresholds[i]) break;
                level = i + 1;
            }
            return level;
        }

        /// <summary>
        /// DominionRequired(6) is 50; level 0 clamps to I (0) and 15 clamps to X (100).
        /// </summary>
        public static float DominionRequired(int level) => DominionThresholds[Clamp(level, 1, 10) - 1];

        /// <summary>How high the BODY alone supports today (1..10). The body-alone cap.</summary>
        public static int BodyCap(float body)
        {
            // Body 23 gives floor(2.875)+1 = 3. Body 79.9 computes 10 but is held at 9, so only
            // FullBody (80) reaches X.
            if (float.IsNaN(body) || body <= 0f) return 1;
            if (float.IsPositiveInfinity(body)) return 10;
            if (body >= FullBody) return 10;
            return Clamp((int)Math.Floor(body / BodyPerLevel) + 1, 1, 9);
        }

        /// <summary>Minimum body (0..80) to support a Toki level (1..10).</summary>
        public static float BodyRequired(int level) =>
            level < 10 ? Math.Max(0, Clamp(level, 1, 9) - 1) * BodyPerLevel : FullBody;

        /// <summary>True — fulfills the awakening body minimum; invalid requirements fail closed.</summary>
        public static bool IsBodyPrepared(float body, float minimumBody) =>
            !float.IsNaN(body) && !float.IsNaN(minimumBody) && !float.IsInfinity(minimumBody) &&
            body >= Math.Max(0f, minimumBody);

        /// <summary>
        /// The lowest of the dominion level, the body cap and the boss milestone cap.
        /// </summary>
        public static int PossibleLevel(float dominion, float body, ToukiMilestones milestones) =>
            Math.Min(LevelFromDominion(dominion), Math.Min(BodyCap(body), ToukiMilestoneRules.Cap(milestones)));

        // ---- Awakening: accumulated effort, nothing time-based ---------------------

        public static float AwakeningProgress(float effort, float requiredEffort)
        {
            // Effort is checked first, so zero effort returns 0 even when the requirement is 0 or
            // less. 150 of 200 gives 0.75, and a NaN requirement reaches the next check and gives
            // 0.
            if (float.IsNaN(effort) || effort <= 0f) return 0f;
            if (requiredEffort <= 0f) return 1f;
            if (float.IsNaN(requiredEffort) || float.IsInfinity(requiredEffort)) return 0f;
            return Clamp01(effort / requiredEffort);
        }

        // ---- Stamina: awakened rest makes the next training day stronger -----------

        public static float NightlyStaminaGain(float effort, float trained, float maximum,
            float effortPerPoint, float restMultiplier)
        {
            // Returns no gain for non-positive settings and once trained stamina has reached the
            // maximum.
            if (float.IsNaN(effort) || float.IsInfinity(effort) || effort <= 0f ||
                maximum <= 0f || effortPerPoint <= 0f || restMultiplier <= 0f || trained >= maximum)
            {
                return 0f;
            }
            // Growth slows as training matures. Effort 100, 20 per point, multiplier 1.25 and 30
            // of 60 trained (maturity 0.5) give 5 × 1.25 × 0.6 = 3.75. At full maturity only 20%
            // of the raw gain remains.
            float maturity = Clamp01(trained / maximum);
            float gain = effort / effortPerPoint * restMultiplier * (1f - 0.8f * maturity);
            // Never more than the room left below the maximum, and never negative.
            return Math.Max(0f, Math.Min(gain, maximum - Math.Max(0f, trained)));
        }

        public static float BodyBenefit(float bodyLevel, float amount, float toukiMultiplier)
        {
            if (float.IsNaN(bodyLevel) || float.IsNaN(amount) || float.IsNaN(toukiMultiplier) ||
                float.IsInfinity(amount) || float.IsInfinity(toukiMultiplier)) return 0f;
            // Body 50, amount 10 and multiplier 1.5 give 0.5 × 10 × 1.5 = 7.5. A multiplier below
            // 1 counts as 1, and a body above 100 counts as 100.
            return Clamp01(bodyLevel / 100f) * Math.Max(0f, amount) * Math.Max(1f, toukiMultiplier);
        }

        /// <summary>
        /// Returns a localization key or null. A group must grow by at least 0.5 to be chosen.
        /// Without a previous breakdown, or when no group grows enough, it falls back to the rest
        /// note if staminaGained is at least 0.5.
        /// </summary>
        public static string PickBodyNote(ToukiBodyBreakdown? previous, ToukiBodyBreakdown current, float staminaGained)
        {
            string best = null;
            float bestGrowth = 0.5f;
            if (previous.HasValue)
            {
                var old = previous.Value;
                Consider(current.Combat - old.Combat, "body_note_arms", ref best, ref bestGrowth);
                Consider(current.Movement - old.Movement, "body_note_legs", ref best, ref bestGrowth);
                Consider(current.Dexterity - old.Dexterity, "body_note_coordination", ref best, ref bestGrowth);
                Consider(current.Labor - old.Labor, "body_note_work", ref best, ref bestGrowth);
            }
            return best ?? (!float.IsNaN(staminaGained) && staminaGained >= 0.5f ? "body_note_rest" : null);
        }

        private static void Consider(float growth, string note, ref string best, ref float bestGrowth)
        {
            // Equal growth replaces the current pick, so on a tie the later group wins: arms and
            // legs both +0.6 choose legs.
            if (float.IsNaN(growth) || growth < bestGrowth) return;
            best = note;
            bestGrowth = growth;
        }

        public static float ToukiBodyMultiplier(bool awakened, int level, float atLevelOne, float atLevelTen)
        {
            if (!awakened) return 1f;
            float one = float.IsNaN(atLevelOne) ? 1f : Math.Max(1f, atLevelOne);
            float ten = float.IsNaN(atLevelTen) ? one : Math.Max(one, atLevelTen);
            return one + (ten - one) * (Clamp(level, 1, 10) - 1) / 9f;
        }

        // ---- Assimilation: what one night grants -----------------------------------

        public static int AssimilationBlock(float effort, float minimumEffort, int savedLevel,
            int restFromLevel, int nightsSinceRise)
        {
            // Returns a ToukiAssimilationBlocker code, or 0 when nothing blocks. The effort check
            // comes first; a NaN or non-positive minimum disables it, and restFromLevel 0 or below
            // disables the cooldown.
            if (float.IsNaN(effort) || effort < 0f) effort = 0f;
            if (!float.IsNaN(minimumEffort) && minimumEffort > 0f && effort < minimumEffort) return 1;
            // AssimilateNight passes a night count already incremented, so after a rise the next
            // night (count 1) is blocked and the one after (count 2) is allowed.
            if (restFromLevel > 0 && savedLevel >= restFromLevel && nightsSinceRise < 2) return 2;
            return 0;
        }

        /// <summary>
        /// The base levels plus one per full effortPerExtraLevel of effort. Never exceeds 10.
        /// </summary>
        public static int LevelsTonight(int baseLevels, float effort, float effortPerExtraLevel)
        {
            // Base 1 with effort 250 at 100 per extra level gives 1 + 2 = 3; a base of 0 or less
            // still grants 1.
            int gained = Math.Max(1, baseLevels);
            // Invalid, zero, and negative effort grant only the base level. An infinite effort reaches I-X.
            if (float.IsNaN(effort) || effort <= 0f ||
                float.IsNaN(effortPerExtraLevel) || effortPerExtraLevel <= 0f)
                return gained;
            if (float.IsInfinity(effort))
                return 10;
            // The result is capped at 10 because no level sits above X.
            return Math.Min(10, gained + (int)Math.Floor(effort / effortPerExtraLevel));
        }

        public static int AssimilatedLevel(int currentLevel, int possibleLevel, int levelsTonight)
        {
            // Current 3, possible 5 and 3 tonight give min(5, 6) = 5. When possible is below
            // current the result is lower than current, which is why AssimilateNight calls this
            // only when a rise is possible.
            int current = Clamp(currentLevel, 1, 10);
            return Math.Min(Clamp(possibleLevel, 1, 10), current + Math.Max(1, levelsTonight));
        }

        /// <summary>Multiplier reduced by the penalty for each missed night, never below 0.25.</summary>
        public static float SleepPenalty(int missedNights, float penaltyPerNight) =>
            Math.Max(0.25f, 1f - Math.Max(0, missedNights) * Math.Max(0f, penaltyPerNight));

        private static float Clamp01(float value) => value < 0f ? 0f : (value > 1f ? 1f : value);

        private static float ClampWeight(float value)
        {
            // A non-finite or negative weight becomes 0, so it drops out of both the sum and the
            // average.
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0f) return 0f;
            return value > 1f ? 1f : value;
        }

        private static float ClampSkill(float value)
        {
            if (float.IsNaN(value) || value < 0f) return 0f;
            // Unlike ClampWeight, positive infinity here saturates to the maximum instead of
            // counting as zero.
            if (float.IsInfinity(value)) return 100f;
            return value > 100f ? 100f : value;
        }

        private static int Clamp(int value, int min, int max) =>
            value < min ? min : (value > max ? max : value);
    }

    /// <summary>The Body breakdown shown to the player.</summary>
    public struct ToukiBodyBreakdown
    {
        /// <summary>
        /// Internal setters let only this assembly fill the breakdown; outside code reads it.
        /// </summary>
        public float Combat { get; internal set; }
        public float Movement { get; internal set; }
        public float Dexterity { get; internal set; }
        public float Labor { get; internal set; }
        public float Total { get; internal set; }
    }

    /// <summary>
    /// Reads and writes the player's synced Tōki progression data.
    /// </summary>
    public static class ToukiProgressionStore
    {
        /// <summary>
        /// These strings are the persisted keys, so renaming one makes existing saved values read
        /// as defaults.
        /// </summary>
        private const string Prefix = "PRIRONOR.Touki.v2.Progress.";
        private const string AwakeningEffortKey = Prefix + "AwakeningEffort";
        private const string DailyEffortKey = Prefix + "DailyEffort";
        private const string SavedLevelKey = Prefix + "SavedLevel";
        private const string NightsSinceRiseKey = Prefix + "NightsSinceRise";
        private const string TrainedStaminaKey = Prefix + "TrainedStamina";

        // ---- Reading ---------------------------------------------------------------

        public static float AwakeningEffort(IDictionary<string, string> data) => ReadFloat(data, AwakeningEffortKey);
        public static float DailyEffort(IDictionary<string, string> data) => ReadFloat(data, DailyEffortKey);
        /// <summary>
        /// A missing or unparseable SavedLevel reads as 1, and stored values are clamped to 1..10.
        /// NightsSinceRise reads as 0 and never below 0.
        /// </summary>
        public static int SavedLevel(IDictionary<string, string> data) => ReadInt(data, SavedLevelKey, 1, 1, 10);
        public static int NightsSinceRise(IDictionary<string, string> data) => ReadInt(data, NightsSinceRiseKey, 0, 0, int.MaxValue);
        public static float TrainedStamina(IDictionary<string, string> data) => ReadFloat(data, TrainedStaminaKey);

        /// <summary>
        /// Invalid input leaves the data untouched and returns the current value. A stored value
        /// above a lowered maximum is pulled down to it on the next valid add.
        /// </summary>
        public static float AddTrainedStamina(IDictionary<string, string> data, float amount, float maximum)
        {
            if (data == null || !IsPositiveFinite(amount) || !IsPositiveFinite(maximum))
                return TrainedStamina(data);
            float value = Math.Min(maximum, TrainedStamina(data) + amount);
            data[TrainedStaminaKey] = Format(value);
            return value;
        }

        // ---- Writing: the single entry points that keep the document consistent ----

        /// <summary>Awakens when the body is prepared and the saved effort reaches the requirement.</summary>
        public static bool TryAwaken(IDictionary<string, string> data, float bodyLevel,
            float minimumBody, float requiredEffort)
        {
            // Fails without writing when the body is unprepared or the requirement is not a
            // positive finite number.
            if (data == null || !ToukiProgressionRules.IsBodyPrepared(bodyLevel, minimumBody) ||
                !IsPositiveFinite(requiredEffort)) return false;
            if (AwakeningEffort(data) < requiredEffort) return false;

            // Any surplus above the requirement is discarded. Each successful call, repeats
            // included, writes SavedLevel as 1.
            data[AwakeningEffortKey] = Format(requiredEffort);
            data[SavedLevelKey] = "1";
            return true;
        }

        /// <summary>
        /// One night: counts the night, raises the saved level when nothing blocks it and the
        /// possible level allows it, then clears the daily effort.
        /// </summary>
        public static ToukiAssimilationResult AssimilateNight(IDictionary<string, string> data,
            int possibleLevel, float minimumEffort, int restFromLevel, int baseLevels, float effortPerExtraLevel)
        {
            if (data == null)
            {
                // With no data nothing is counted, and the result reports level 1 with no blocker.
                return new ToukiAssimilationResult(1, 1, 0, false);
            }

            int savedLevel = SavedLevel(data);
            // Capping before the +1 keeps the increment from overflowing. The count is stored even
            // when nothing else changes.
            int nights = Math.Min(2147483646, NightsSinceRise(data)) + 1;
            data[NightsSinceRiseKey] = nights.ToString(CultureInfo.InvariantCulture);

            float effort = DailyEffort(data);
            // The blocker is evaluated only when a rise is possible, so a player already at the
            // possible level reports 0 even with too little effort.
            int blocker = possibleLevel <= savedLevel ? 0
                : ToukiProgressionRules.AssimilationBlock(effort, minimumEffort, savedLevel, restFromLevel, nights);
            int proposedLevel = savedLevel;
            bool levelIncreased = false;
            if (blocker == 0 && possibleLevel > savedLevel)
            {
                // Saved 3, possible 6, base 1 and effort 150 at 100 per level give 2 tonight, so
                // the proposed level is min(6, 5) = 5.
                int levelsTonight = ToukiProgressionRules.LevelsTonight(baseLevels, effort, effortPerExtraLevel);
                proposedLevel = ToukiProgressionRules.AssimilatedLevel(savedLevel, possibleLevel, levelsTonight);
                levelIncreased = proposedLevel > savedLevel;
            }
            if (levelIncreased)
            {
                data[SavedLevelKey] = proposedLevel.ToString(CultureInfo.InvariantCulture);
                // A rise overwrites the night count just stored, which starts the cooldown again.
                data[NightsSinceRiseKey] = "0";
            }
            // Runs whether or not the level rose, so blocked effort does not carry into the next
            // night.
            ClearDailyEffort(data);
            return new ToukiAssimilationResult(savedLevel, proposedLevel, blocker, levelIncreased);
        }

        public static void SetSavedLevel(IDictionary<string, string> data, int level)
        {
            if (data == null) return;
            // Clamped to 1..10 so the stored text always reads back unchanged through SavedLevel.
            data[SavedLevelKey] = Math.Max(1, Math.Min(10, level)).ToString(CultureInfo.InvariantCulture);
        }

        public static void SetDailyEffort(IDictionary<string, string> data, float effort)
        {
            if (data == null) return;
            // NaN and negative values store 0, and positive infinity becomes 100000000 through
            // Math.Min.
            data[DailyEffortKey] = Format(float.IsNaN(effort) || effort < 0f ? 0f : Math.Min(100000000f, effort));
        }

        public static void ClearDailyEffort(IDictionary<string, string> data)
        {
            if (data == null) return;
            // Writes "0" instead of removing the key; DailyEffort reads either as 0.
            data[DailyEffortKey] = "0";
        }

        /// <summary>
        /// Adds training effort to the daily total; each call is bounded.
        /// </summary>
        public static float AddTrainingEffort(IDictionary<string, string> data, float amount)
        {
            // Ignored input returns 0, not the existing total. Otherwise each call adds at most
            // 100000, and the total stops at 100000000.
            if (data == null || !IsPositiveFinite(amount)) return 0f;
            float bounded = Math.Min(amount, 100000f);
            float value = Math.Min(100000000f, DailyEffort(data) + bounded);
            data[DailyEffortKey] = Format(value);
            return value;
        }

        /// <summary>One night: daily effort x savings multiplier goes into the awakening saving.</summary>
        public static float ConsolidateAwakeningEffort(IDictionary<string, string> data, bool bodyPrepared, float multiplier)
        {
            // Nothing is written when the body is unprepared or the multiplier is invalid, and the
            // daily effort stays for AssimilateNight to clear.
            if (data == null || !bodyPrepared || !IsPositiveFinite(multiplier)) return AwakeningEffort(data);
            // The multiplier is capped at 100. A saving of 200 with daily 80 and multiplier 1.25
            // becomes 300.
            float value = Math.Min(100000000f, AwakeningEffort(data) + DailyEffort(data) * Math.Min(multiplier, 100f));
            data[AwakeningEffortKey] = Format(value);
            return value;
        }

        // ---- Parsing helpers (untrusted synced input goes through here) ------

        private static float ReadFloat(IDictionary<string, string> data, string key)
        {
            // A missing key, unparseable text, a non-finite value or a negative value all read as
            // 0, and large values are capped at 100000000.
            if (data == null || !data.TryGetValue(key, out string raw)
                || !float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                || float.IsNaN(value) || float.IsInfinity(value) || value < 0f)
                return 0f;
            return Math.Min(value, 100000000f);
        }

        private static int ReadInt(IDictionary<string, string> data, string key, int fallback, int min, int max)
        {
            // The fallback covers only missing or unparseable text; a parsed value is clamped, so
            // a stored SavedLevel of "0" reads as 1.
            if (data == null || !data.TryGetValue(key, out string raw)
                || !int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        private static bool IsPositiveFinite(float value)
            => value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// Keeps at most two decimals in invariant culture, so 1.256 is stored as "1.26" and 3 as
        /// "3", and precision finer than 0.01 is lost on each write.
        /// </summary>
        private static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    // ---- Pure decision result --------------------------------------------------------

    /// <summary>The blocker codes of AssimilationBlock.</summary>
    public static class ToukiAssimilationBlocker
    {
        /// <summary>
        /// Match the values AssimilationBlock returns, where 0 means nothing blocked the night.
        /// </summary>
        public const int InsufficientEffort = 1;
        public const int AssimilationCooldown = 2;
    }

    /// <summary>The outcome of one night's assimilation.</summary>
    public sealed class ToukiAssimilationResult
    {
        public int PreviousLevel { get; }
        public int CurrentLevel { get; }
        public int Blocker { get; }
        public bool LevelIncreased { get; }

        /// <summary>
        /// CurrentLevel equals PreviousLevel whenever LevelIncreased is false.
        /// </summary>
        public ToukiAssimilationResult(int previousLevel, int currentLevel, int blocker,
            bool levelIncreased)
        {
            PreviousLevel = previousLevel;
            CurrentLevel = currentLevel;
            Blocker = blocker;
            LevelIncreased = levelIncreased;
        }
    }

    /// <summary>Local celebration for a level increase.</summary>
    internal static class ToukiRankUpNotice
    {
        private const string Insignia = "insignia_toki_despierto";

        internal static void Show(Player player, int level)
        {
            // Shows only on the local player's screen and ignores non-positive levels. The level
            // is inserted into the localized template with invariant formatting.
            if (player == null || player != Player.m_localPlayer || level <= 0) return;
            PRIRONOR.Foundation.Public.Presentation.RankUpNotice.Show(Insignia, string.Format(
                System.Globalization.CultureInfo.InvariantCulture, Localization.Tr.Value("touki_journal_level_n"), level),
                Localization.Tr.Value("touki_journal_section"));
        }
    }

    /// <summary>Awakened Tōki swimming for the local player: no stamina drain unless running,
    /// stamina recovery while treading water, and no drowning damage.</summary>
    internal static class ToukiRelaxedSwim
    {
        internal const float RecoveryPerSecond = 3f; // stamina per second while swimming

        /// <summary>
        /// ToukiState.IsAwakened carries no character argument, so the local-player comparison is
        /// what limits these patches to the player running this client.
        /// </summary>
        internal static bool AppliesTo(Character character) =>
            ToukiSwimSwitches.RelaxedSwim && character != null && character == Player.m_localPlayer &&
            ToukiState.IsAwakened;
    }

    /// <summary>Removes the swim stamina drain while not running.</summary>
    [HarmonyLib.HarmonyPatch(typeof(SEMan), "ModifySwimStaminaUsage")]
    internal static class ToukiRelaxedSwimStaminaPatch
    {
        /// <summary>
        /// Harmony fills ___m_character from SEMan's private field, and writing the ref parameter
        /// replaces the game's computed usage.
        /// </summary>
        static void Postfix(Character ___m_character, ref float staminaUse)
        {
            // Running keeps the normal drain; walking, drifting and treading cost nothing.
            if (ToukiRelaxedSwim.AppliesTo(___m_character) && !___m_character.IsRunning())
                staminaUse = 0f;
        }
    }

    /// <summary>Recovers stamina while swimming without running and off the ground.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "UpdateSwimming")]
    internal static class ToukiRelaxedSwimRecoveryPatch
    {
        /// <summary>
        /// Recovery is RelaxedRecovery times the method's first argument, and it applies only while
        /// swimming off the ground without running.
        /// </summary>
        static void Postfix(Character __instance, float __0)
        {
            if (!ToukiRelaxedSwim.AppliesTo(__instance) || !__instance.IsSwimming() ||
                __instance.IsOnGround() || __instance.IsRunning()) return;
            // The cast holds because AppliesTo already required the character to be the local
            // Player.
            Player player = (Player)__instance;

            if (player.GetStamina() < player.GetMaxStamina())
                player.AddStamina(ToukiSwimSwitches.RelaxedRecovery * __0);
        }
    }

    /// <summary>Cancels drowning hits on the local awakened player.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ToukiNoDrowningPatch
    {
        /// <summary>
        /// Returning false skips RPC_Damage. Passing __runOriginal through respects a skip decided
        /// by an earlier prefix, and High priority runs this ahead of normal-priority prefixes. A
        /// null hit does not compare as Drowning, so the original still runs.
        /// </summary>
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.High)]
        static bool Prefix(Character __instance, HitData hit, bool __runOriginal)
            => __runOriginal && (hit?.m_hitType != HitData.HitType.Drowning ||
                !ToukiRelaxedSwim.AppliesTo(__instance));
    }
}
