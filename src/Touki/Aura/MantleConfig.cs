/*
 * Binds the mantle and mana tuning settings into a BepInEx config file and keeps the resulting
 * entries in static fields for other code to read. Most float settings go through the private Bind
 * helper, which files them under "4. Mantle" and marks them admin-only through
 * ConfigurationManagerAttributes. ControlReduction and RegenWithMantle are bound directly, without
 * that flag. Many defaults come from MantleRules constants, so changing a constant there changes
 * the default written to a new config. Every field stays null until Bind(ConfigFile) has run, so
 * reading a field's Value before then throws a NullReferenceException.
 */
using BepInEx.Configuration;

namespace PRIRONOR.Touki.Aura
{
    internal static class MantleConfig
    {
        internal static ConfigEntry<float> CapacityScale;
        internal static ConfigEntry<float> EnduranceScale;
        internal static ConfigEntry<float> BarBase, BarPerLevel, TransferLoss,
            DurationLv1, DurationLv10, DurationFleeing,
            FatigueFraction, FatigueMax, FatigueEmptied,
            RechargeDelay, Fatigue, RefundMax, ActivationCost,
            ControlReduction,
            CapacityReference, RegenSecondsLv1, RegenSecondsLv10,
            RegenDelay, RegenRestMultiplier, RegenMantleMultiplier;
        internal static ConfigEntry<bool> RegenWithMantle;

        /// <summary>
        /// Shared path for the float entries: the same section and the same admin-only description
        /// wrapper, so only the key, default and text differ per setting.
        /// </summary>
        private static ConfigEntry<float> Bind(ConfigFile config, string key,
            float value, string description)
        {
            return config.Bind("4. Mantle", key, value,
                new ConfigDescription(description, null, new ConfigurationManagerAttributes
                {
                    IsAdminOnly = true
                }));
        }

        /// <summary>
        /// Must run once before anything reads these fields; BepInEx returns the existing entry
        /// when the same section and key are bound again.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Default 1.35 comes from MantleRules.DefaultCapacityScale.
            CapacityScale = Bind(config, "CapacityScale", MantleRules.DefaultCapacityScale,
                "Capacity multiplier shared by all mantle levels; preserves previous bar settings.");
            EnduranceScale = Bind(config, "EnduranceScale", MantleRules.DefaultEnduranceScale,
                "NPC mantle duration multiplier. Player barriers no longer drain with time.");
            BarBase = Bind(config, "BarBase", 0.25f,
                "Touki bar base share of maximum mana.");
            BarPerLevel = Bind(config, "BarPerLevel", 0.025f,
                "Additional maximum mana share per aura level.");
            TransferLoss = Bind(config, "TransferLoss", 0.1f,
                "Legacy, unused: the Touki bar no longer takes mana.");
            DurationLv1 = Bind(config, "DurationLv1", MantleRules.DefaultFirstDuration,
                "NPC mantle duration at level 1. Does not drain player barriers.");
            DurationLv10 = Bind(config, "DurationLv10", MantleRules.DefaultLastDuration,
                "NPC mantle duration at level 10. Does not drain player barriers.");
            DurationFleeing = Bind(config, "DurationFleeing", 0.5f,
                "Legacy setting retained for compatibility. Running no longer drains player barriers.");
            // Default 0.5 per second comes from MantleRules.FatigueFraction.
            FatigueFraction = Bind(config, "FatigueFraction", MantleRules.FatigueFraction,
                "Fatigue per second of mantle use.");
            FatigueMax = Bind(config, "FatigueMax", MantleRules.FatigueMax,
                "Maximum voluntary shutdown fatigue.");
            FatigueEmptied = Bind(config, "FatigueEmptied", MantleRules.FatigueEmptied,
                "Fatigue after exhausting the orange bar.");
            RechargeDelay = Bind(config, "RechargeDelay", 15f,
                "Minimum seconds between refills.");
            // The "Fatigue" key holds the minimum; its default FatigueMin is 8, the same as
            // FatigueMax's default, so with the defaults the voluntary shutdown fatigue is a flat
            // 8.
            Fatigue = Bind(config, "Fatigue", MantleRules.FatigueMin,
                "Minimum shutdown fatigue.");
            RefundMax = Bind(config, "RefundMax", 0.75f,
                "Legacy, unused: shutting the mantle keeps the Touki charge.");
            ActivationCost = Bind(config, "ActivationCost", 10f,
                "Legacy, unused: the Tōki has no switch since 2026-11-07.");
            // Default 100 is MantleRules.DefaultCapacityReference, the same constant
            // MantleRules.CostMultiplier uses as the Mana Control ceiling.
            CapacityReference = Bind(config, "CapacityReference", MantleRules.DefaultCapacityReference,
                "Touki bar size before level shares (BarBase/BarPerLevel); no longer tied to maximum mana.");
            RegenSecondsLv1 = Bind(config, "RegenSecondsLv1", MantleRules.DefaultRegenSecondsLv1,
                "Seconds to refill the whole Touki bar at level 1.");
            RegenSecondsLv10 = Bind(config, "RegenSecondsLv10", MantleRules.DefaultRegenSecondsLv10,
                "Seconds to refill the whole Touki bar at level 10.");
            RegenDelay = Bind(config, "RegenDelay", MantleRules.DefaultRegenDelay,
                "Seconds after spending Touki before it refills.");
            RegenRestMultiplier = Bind(config, "RegenRestMultiplier",
                MantleRules.DefaultRegenRestMultiplier, "Refill multiplier while sitting or in bed.");
            RegenMantleMultiplier = Bind(config, "RegenMantleMultiplier",
                MantleRules.DefaultRegenMantleMultiplier, "Legacy, unused for players: the Tōki has no switch since 2026-11-07.");
            // Bound in the "1. Mana" section under the key "ControlMaxReduction", which differs
            // from the field name. It carries no admin-only attribute. A value of 0.40 means a 40%
            // cost cut at full control.
            ControlReduction = config.Bind("1. Mana", "ControlMaxReduction", 0.40f,
                "Cost reduction at Mana Control 100.");
            // A bool entry, so it cannot use the float helper; it lands in the mantle section
            // without the admin flag.
            RegenWithMantle = config.Bind("4. Mantle", "RegenWithMantle", true,
                "Legacy, unused: the Tōki has no switch since 2026-11-07.");
        }
    }
}
