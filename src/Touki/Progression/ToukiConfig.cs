/*
 * Binds the server-administered progression, body and passive vital settings to a BepInEx config
 * file and exposes each as a getter. Bind must run before any getter, since the getters read the
 * entries' Value directly. Most getters clamp what the file holds, so hand-edited values outside
 * the intended range are floored or capped on every read rather than rejected. The rest and swim
 * switch settings are bound first through their own classes. Changes to the two passive vital
 * settings clear the body benefit cache.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace PRIRONOR.Touki.Progression
{
    internal static class ToukiConfig
    {
        private static ConfigEntry<float> _bodyMinimum;
        private static ConfigEntry<float> _awakeningEffort;
        private static ConfigEntry<float> _minimumAssimilationEffort;
        private static ConfigEntry<int> _restFromLevel;
        private static ConfigEntry<int> _levelsPerNight;
        private static ConfigEntry<float> _effortPerExtraLevel;
        private static ConfigEntry<float> _masteryWithoutMantle;
        private static ConfigEntry<float> _masteryWithMantle;
        private static ConfigEntry<float> _combatBodyWeight;
        private static ConfigEntry<float> _movementBodyWeight;
        private static ConfigEntry<float> _dexterityBodyWeight;
        private static ConfigEntry<float> _workBodyWeight;
        private static ConfigEntry<float> _trainedStaminaMaximum;
        private static ConfigEntry<float> _effortPerStaminaPoint;
        private static ConfigEntry<float> _healthPerBodyLevel;
        private static ConfigEntry<float> _healthRegenBonus;
        private static ConfigEntry<float> _staminaRegenBonus;
        private static ConfigEntry<float> _swimStaminaSaving;
        private static ConfigEntry<float> _swimSpeedBonus;
        private static ConfigEntry<float> _toukiBodyMultiplier;
        private static ConfigEntry<float> _toukiBodyMultiplierAtMax;
        private static ConfigEntry<float> _passiveHealth;
        private static ConfigEntry<float> _passiveStamina;

        /// <summary>
        /// These two pass the stored value through unclamped, unlike the getters below.
        /// </summary>
        public static float PassiveHealth { get { return _passiveHealth.Value; } }
        public static float PassiveStamina { get { return _passiveStamina.Value; } }

        public static float BodyMinimum => Mathf.Max(0f, _bodyMinimum.Value);
        /// <summary>
        /// Floored at 1, so the awakening threshold is never zero.
        /// </summary>
        public static float AwakeningEffort => Mathf.Max(1f, _awakeningEffort.Value);
        public static float MinimumAssimilationEffort => Mathf.Max(0f, _minimumAssimilationEffort.Value);
        /// <summary>
        /// Clamped to 0 through 10; the description treats 0 as disabling the rest-night rule.
        /// </summary>
        public static int RestFromLevel => Mathf.Clamp(_restFromLevel.Value, 0, 10);
        /// <summary>
        /// At least one level per qualifying sleep, at most ten.
        /// </summary>
        public static int LevelsPerNight => Mathf.Clamp(_levelsPerNight.Value, 1, 10);
        public static float EffortPerExtraLevel => Mathf.Max(0f, _effortPerExtraLevel.Value);
        public static float MasteryWithoutMantle => Mathf.Max(0f, _masteryWithoutMantle.Value);
        public static float MasteryWithMantle => Mathf.Max(0f, _masteryWithMantle.Value);
        /// <summary>
        /// Each weight is clamped to 0..1 on its own. Nothing forces the four to sum to 1, though
        /// the defaults 0.30, 0.25, 0.20 and 0.25 do.
        /// </summary>
        public static float CombatBodyWeight => Mathf.Clamp01(_combatBodyWeight.Value);
        public static float MovementBodyWeight => Mathf.Clamp01(_movementBodyWeight.Value);
        public static float DexterityBodyWeight => Mathf.Clamp01(_dexterityBodyWeight.Value);
        public static float WorkBodyWeight => Mathf.Clamp01(_workBodyWeight.Value);
        public static float TrainedStaminaMaximum => Mathf.Max(0f, _trainedStaminaMaximum.Value);
        /// <summary>
        /// Floored at 1, unlike the other effort values, so it can never be zero.
        /// </summary>
        public static float EffortPerStaminaPoint => Mathf.Max(1f, _effortPerStaminaPoint.Value);
        /// <summary>
        /// Bound under the key MaxHealthAtFullBody; only negative values are rejected.
        /// </summary>
        public static float MaxHealthBonus => Mathf.Max(0f, _healthPerBodyLevel.Value);
        public static float HealthRegenBonus => Mathf.Max(0f, _healthRegenBonus.Value);
        public static float StaminaRegenBonus => Mathf.Max(0f, _staminaRegenBonus.Value);
        /// <summary>
        /// Capped at 0.6, the same ceiling ToukiBodyBenefits applies again after the Touki
        /// multiplier.
        /// </summary>
        public static float SwimStaminaSaving => Mathf.Clamp(_swimStaminaSaving.Value, 0f, 0.6f);
        /// <summary>
        /// Capped at 1, so the configured value never exceeds +100% before the Touki multiplier.
        /// </summary>
        public static float SwimSpeedBonus => Mathf.Clamp(_swimSpeedBonus.Value, 0f, 1f);
        /// <summary>
        /// At least 1, so awakening never lowers body benefits.
        /// </summary>
        public static float ToukiBodyMultiplier => Mathf.Max(1f, _toukiBodyMultiplier.Value);
        /// <summary>
        /// Never below the level-1 multiplier: with level 1 at 2, a level-10 value of 1.5 reads as
        /// 2.
        /// </summary>
        public static float ToukiBodyMultiplierAtMax => Mathf.Max(ToukiBodyMultiplier, _toukiBodyMultiplierAtMax.Value);

        public static void Bind(ConfigFile config)
        {
            // Rest and swim settings are bound first, each by its own class, on the same file.
            ToukiRestConfig.Bind(config);
            ToukiSwimSwitches.Bind(config);
            // Each entry gives a section, key, default and a description wrapped by
            // ToukiServerConfig.Admin. The section and key name the stored setting, so renaming
            // one starts a fresh entry with its default.
            _bodyMinimum = config.Bind(
                "Progression", "BodyMinimumForAwakening", 20f,
                ToukiServerConfig.Admin("Minimum Body Level required before physical training contributes to awakening."));
            _awakeningEffort = config.Bind(
                "Progression", "EffortForAwakening", 7500f,
                ToukiServerConfig.Admin("Accumulated eligible physical effort required to awaken Tōki."));
            // Default 2000. The getter floors this at 0, which the description treats as turning
            // the daily requirement off.
            _minimumAssimilationEffort = config.Bind(
                "Progression", "MinimumDailyEffortForLevel", 2000f,
                ToukiServerConfig.Admin("Minimum effort on the day before sleep for a Tōki level to rise. Set to 0 to disable."));
            _restFromLevel = config.Bind(
                "Progression", "RestNightFromLevel", 6,
                ToukiServerConfig.Admin("From this saved level onward, require a night between level increases. Set to 0 to disable."));
            _levelsPerNight = config.Bind(
                "Progression", "LevelsPerNight", 1,
                ToukiServerConfig.Admin("Maximum base Tōki levels assimilated per qualifying sleep."));
            // The default of 0 keeps extra levels off, and the getter also floors this at 0.
            _effortPerExtraLevel = config.Bind(
                "Progression", "EffortPerExtraLevel", 0f,
                ToukiServerConfig.Admin("Additional level per this much daily effort. Set to 0 to disable."));
            // Defaults of 0.1 and 0.4 make physical skill gains yield four times as much mastery
            // experience while the Mantle is active.
            _masteryWithoutMantle = config.Bind(
                "Progression", "MasteryPerPhysicalSkillWithoutMantle", 0.1f,
                ToukiServerConfig.Admin("Dominion experience per physical skill experience while the Mantle is inactive."));
            _masteryWithMantle = config.Bind(
                "Progression", "MasteryPerPhysicalSkillWithMantle", 0.4f,
                ToukiServerConfig.Admin("Dominion experience per physical skill experience while the Mantle is active."));
            _combatBodyWeight = config.Bind(
                "Body", "CombatWeight", 0.30f,
                ToukiServerConfig.Admin("Body Level weight for melee weapon skills and blocking."));
            _movementBodyWeight = config.Bind(
                "Body", "MovementWeight", 0.25f,
                ToukiServerConfig.Admin("Body Level weight for running, jumping and swimming."));
            _dexterityBodyWeight = config.Bind(
                "Body", "DexterityWeight", 0.20f,
                ToukiServerConfig.Admin("Body Level weight for ranged weapon skills and sneaking."));
            _workBodyWeight = config.Bind(
                "Body", "WorkWeight", 0.25f,
                ToukiServerConfig.Admin("Body Level weight for the two highest woodcutting, pickaxe and fishing skills."));
            _trainedStaminaMaximum = config.Bind(
                "Body", "TrainedStaminaMaximum", 60f,
                ToukiServerConfig.Admin("Maximum persistent stamina gained from physical effort consolidated during sleep."));
            // Default 375 against a 60-point cap; the getter floors this at 1.
            _effortPerStaminaPoint = config.Bind(
                "Body", "EffortPerTrainedStaminaPoint", 375f,
                ToukiServerConfig.Admin("Daily physical effort needed for trained stamina; later gains slow as the body approaches its cap."));
            _healthPerBodyLevel = config.Bind(
                "Body", "MaxHealthAtFullBody", 50f,
                ToukiServerConfig.Admin("Maximum health added by a fully trained body (Body Level 100) before Tōki."));
            _healthRegenBonus = config.Bind(
                "Body", "HealthRegenAtFullBody", 0.25f,
                ToukiServerConfig.Admin("Extra health regeneration from a fully trained body (0.25 = +25%)."));
            _staminaRegenBonus = config.Bind(
                "Body", "StaminaRegenAtFullBody", 0.15f,
                ToukiServerConfig.Admin("Extra stamina recovery from a fully trained body (0.15 = +15%)."));
            _swimStaminaSaving = config.Bind(
                "Body", "SwimStaminaSavingAtFullBody", 0.30f,
                ToukiServerConfig.Admin("Less stamina spent swimming with a fully trained body (0.30 = -30%, Tōki can raise it up to -60%)."));
            _swimSpeedBonus = config.Bind(
                "Body", "SwimSpeedAtFullBody", 0.15f,
                ToukiServerConfig.Admin("Faster swimming with a fully trained body (0.15 = +15%)."));
            // Defaults of 2 and 3 set the multiplier range from Touki level 1 to level 10.
            _toukiBodyMultiplier = config.Bind(
                "Body", "ToukiMultiplier", 2f,
                ToukiServerConfig.Admin("How much awakened Tōki multiplies the body's benefits at Tōki level 1. Never below 1: Tōki never takes away."));
            _toukiBodyMultiplierAtMax = config.Bind(
                "Body", "ToukiMultiplierAtLevel10", 3f,
                ToukiServerConfig.Admin("Body benefit multiplier at Tōki level 10."));
            // Defaults 15 and 20. These are the only two entries whose changes clear the body
            // benefit cache, so other edits show up once its three-second window runs out.
            _passiveHealth = config.Bind(
                "Passive Vitals", "HealthPerStrength", 15f,
                ToukiServerConfig.Admin("Permanent maximum health per point of the original Tōki strength curve, from awakened level 1 to 10. Independent of mantle, food and body training."));
            _passiveStamina = config.Bind(
                "Passive Vitals", "StaminaPerStrength", 20f,
                ToukiServerConfig.Admin("Permanent maximum stamina per point of the original Tōki strength curve, from awakened level 1 to 10. Adds to trained stamina and food."));
            _passiveHealth.SettingChanged += InvalidateBenefits;
            _passiveStamina.SettingChanged += InvalidateBenefits;
        }

        /// <summary>
        /// Matches the SettingChanged event signature and ignores its arguments.
        /// </summary>
        private static void InvalidateBenefits(object sender, EventArgs args)
        {
            ToukiBodyBenefits.Invalidate();
        }
    }
}
