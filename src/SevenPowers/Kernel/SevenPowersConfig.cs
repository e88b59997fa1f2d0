/*
 * Holds the server-adjustable settings for the power characters. Each property returns its bound
 * entry's current value, or the same built-in default while Bind has not run, so callers can read
 * them before or after binding. Bind registers each entry with one shared admin-only attributes
 * object. It clamps encounter chances to 0–0.1 and scout costs to fixed integer ranges through
 * AcceptableValueRange.
 */
using BepInEx.Configuration;

namespace PRIRONOR.SevenPowers.Kernel
{
    internal static class SevenPowersConfig
    {
        /// <summary>
        /// Each fallback here equals the default passed to Bind. Keep them matched, or values would
        /// change the moment Bind runs.
        /// </summary>
        internal static float OrstedHealth => _health != null ? _health.Value : 25000f;
        internal static float OrstedDamageMultiplier => _damage != null ? _damage.Value : 1.5f;
        internal static string RequiredBoss => _requiredBoss != null ? _requiredBoss.Value : "defeated_dragon";
        internal static float RoadEncounterChance => _roadChance != null ? _roadChance.Value : 0.002f;
        internal static float BadigadiHealth => _badigadiHealth != null ? _badigadiHealth.Value : 12000f;
        internal static string BadigadiRequiredBoss => _badigadiBoss != null ? _badigadiBoss.Value : "defeated_goblinking";
        internal static float BadigadiEncounterChance => _badigadiChance != null ? _badigadiChance.Value : 0.002f;
        internal static float TechniqueGodHealth => _techniqueHealth != null ? _techniqueHealth.Value : 30000f;
        /// <summary>
        /// Required-boss values are global key names. The encounter checker tests them with
        /// ZoneSystem.GetGlobalKey and treats an empty string as no requirement.
        /// </summary>
        internal static string TechniqueGodRequiredBoss => _techniqueBoss != null ? _techniqueBoss.Value : "defeated_queen";
        /// <summary>
        /// Chances apply per 5 s check and per definition. For example, 0.002 over an hour in a
        /// matching biome gives 720 checks, so about 1 − 0.998^720 ≈ 76% odds, ignoring the other
        /// gates.
        /// </summary>
        internal static float TechniqueGodEncounterChance => _techniqueChance != null ? _techniqueChance.Value : 0.002f;
        internal static float DemonGodHealth => _demonHealth != null ? _demonHealth.Value : 16000f;
        internal static string DemonGodRequiredBoss => _demonBoss != null ? _demonBoss.Value : "defeated_dragon";
        internal static float DemonGodEncounterChance => _demonChance != null ? _demonChance.Value : 0.003f;
        internal static float DeathGodHealth => _deathHealth != null ? _deathHealth.Value : 14000f;
        internal static string DeathGodRequiredBoss => _deathBoss != null ? _deathBoss.Value : "defeated_bonemass";
        internal static float DeathGodEncounterChance => _deathChance != null ? _deathChance.Value : 0.003f;
        internal static float SwordGodHealth => _swordHealth != null ? _swordHealth.Value : 12000f;
        internal static string SwordGodRequiredBoss => _swordBoss != null ? _swordBoss.Value : "defeated_bonemass";
        internal static float SwordGodEncounterChance => _swordChance != null ? _swordChance.Value : 0.003f;
        internal static float KalmanHealth => _kalmanHealth != null ? _kalmanHealth.Value : 10000f;
        internal static string KalmanRequiredBoss => _kalmanBoss != null ? _kalmanBoss.Value : "defeated_gdking";
        internal static float KalmanEncounterChance => _kalmanChance != null ? _kalmanChance.Value : 0.004f;
        /// <summary>
        /// These fields stay null until Bind assigns them; the properties above rely on that to
        /// choose their fallbacks.
        /// </summary>
        private static ConfigEntry<float> _health, _damage, _roadChance;
        private static ConfigEntry<string> _requiredBoss;
        private static ConfigEntry<string> _badigadiBoss;
        private static ConfigEntry<float> _badigadiHealth, _badigadiChance;
        private static ConfigEntry<float> _techniqueHealth, _techniqueChance;
        private static ConfigEntry<string> _techniqueBoss;
        private static ConfigEntry<float> _demonHealth, _demonChance;
        private static ConfigEntry<string> _demonBoss;
        private static ConfigEntry<float> _deathHealth, _deathChance;
        private static ConfigEntry<string> _deathBoss;
        private static ConfigEntry<float> _swordHealth, _swordChance;
        private static ConfigEntry<string> _swordBoss;
        private static ConfigEntry<float> _kalmanHealth, _kalmanChance;
        private static ConfigEntry<string> _kalmanBoss;
        /// <summary>
        /// _scoutBase and _scoutStep back the monument scout cost properties below.
        /// </summary>
        private static ConfigEntry<int> _scoutBase;
        private static ConfigEntry<int> _scoutStep;

        /// <summary>Monumendi maksumus: alus + samm iga kõrgema koha eest (1. seat = alus + 6 × samm).</summary>
        internal static int ScoutBaseCost => _scoutBase != null ? _scoutBase.Value : 75;
        internal static int ScoutStepCost => _scoutStep != null ? _scoutStep.Value : 50;

        internal static void Bind(ConfigFile config)
        {
            // One attributes instance is shared by every entry bound below, marking all of them
            // admin-only.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };
            // BepInEx identifies an entry by its section and key, so renaming either makes a saved
            // value load as a new entry with its default.
            _health = config.Bind("Orsted", "MaxHealth", 25000f, new ConfigDescription("Dragon God max health.", null, adminOnly));
            _damage = config.Bind("Orsted", "DamageMultiplier", 1.5f, new ConfigDescription("Multiplier for his strikes and projectiles.", null, adminOnly));
            _requiredBoss = config.Bind("Orsted", "RequiredBoss", "defeated_dragon", new ConfigDescription("Global key of the boss that must be defeated before the rumor and the encounters.", null, adminOnly));
            // AcceptableValueRange keeps chances within 0–0.1. Health and boss-key entries pass
            // null and are not range-checked.
            _roadChance = config.Bind("Orsted", "RoadEncounterChance", 0.002f, new ConfigDescription("Chance every 5 s of meeting him on the road.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
            _badigadiHealth = config.Bind("Badigadi", "MaxHealth", 12000f, new ConfigDescription("Fighting God max health.", null, adminOnly));
            // A stored Badigadi health equal to 20000 (by Mathf.Approximately) is rewritten to
            // 12000 on every bind, so that value cannot persist from the config file. Any other
            // value is kept.
            if (UnityEngine.Mathf.Approximately(_badigadiHealth.Value, 20000f)) _badigadiHealth.Value = 12000f;
            _badigadiBoss = config.Bind("Badigadi", "RequiredBoss", "defeated_goblinking", new ConfigDescription("Global key of the boss that must be defeated before he can be met.", null, adminOnly));
            _badigadiChance = config.Bind("Badigadi", "EncounterChance", 0.002f, new ConfigDescription("Chance every 5 s of meeting him in Mountains/Mistlands.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
            _techniqueHealth = config.Bind("TechniqueGod", "MaxHealth", 30000f, new ConfigDescription("Technique God (Rank 1) max health.", null, adminOnly));
            _techniqueBoss = config.Bind("TechniqueGod", "RequiredBoss", "defeated_queen", new ConfigDescription("Boss required to meet the Technique God.", null, adminOnly));
            _techniqueChance = config.Bind("TechniqueGod", "EncounterChance", 0.002f, new ConfigDescription("Chance every 5 s in Ashlands/Deep North.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
            _demonHealth = config.Bind("DemonGod", "MaxHealth", 16000f, new ConfigDescription("Demon God (Rank 4) max health.", null, adminOnly));
            _demonBoss = config.Bind("DemonGod", "RequiredBoss", "defeated_dragon", new ConfigDescription("Boss required to meet the Demon God.", null, adminOnly));
            _demonChance = config.Bind("DemonGod", "EncounterChance", 0.003f, new ConfigDescription("Chance every 5 s in Plains/Mistlands.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
            _deathHealth = config.Bind("DeathGod", "MaxHealth", 14000f, new ConfigDescription("Death God (Rank 5) max health.", null, adminOnly));
            _deathBoss = config.Bind("DeathGod", "RequiredBoss", "defeated_bonemass", new ConfigDescription("Boss required to meet the Death God.", null, adminOnly));
            _deathChance = config.Bind("DeathGod", "EncounterChance", 0.003f, new ConfigDescription("Chance every 5 s in Swamp/Mistlands.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
            _swordHealth = config.Bind("SwordGod", "MaxHealth", 12000f, new ConfigDescription("Sword God (Rank 6) max health.", null, adminOnly));
            _swordBoss = config.Bind("SwordGod", "RequiredBoss", "defeated_bonemass", new ConfigDescription("Boss required to meet the Sword God.", null, adminOnly));
            _swordChance = config.Bind("SwordGod", "EncounterChance", 0.003f, new ConfigDescription("Chance every 5 s in Mountain peaks.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
            _kalmanHealth = config.Bind("Kalman", "MaxHealth", 10000f, new ConfigDescription("North God Kalman (Rank 7) max health.", null, adminOnly));
            _kalmanBoss = config.Bind("Kalman", "RequiredBoss", "defeated_gdking", new ConfigDescription("Boss required to meet Kalman.", null, adminOnly));
            // Scout costs are ints, clamped to 0–5000 for the base and 0–2000 for the per-seat
            // step.
            _scoutBase = config.Bind("Monument", "ScoutBaseCost", 75, new ConfigDescription("Coins paid at the monument to send scouts after the 7th power.", new AcceptableValueRange<int>(0, 5000), adminOnly));
            _scoutStep = config.Bind("Monument", "ScoutCostPerSeat", 50, new ConfigDescription("Extra coins per higher seat (6th, 5th... 1st).", new AcceptableValueRange<int>(0, 2000), adminOnly));
            // Kalman's chance is bound after the monument entries, but its "Kalman" section and
            // key alone decide where it is stored.
            _kalmanChance = config.Bind("Kalman", "EncounterChance", 0.004f, new ConfigDescription("Chance every 5 s in Black Forest/Plains.", new AcceptableValueRange<float>(0f, 0.1f), adminOnly));
        }
    }
}
