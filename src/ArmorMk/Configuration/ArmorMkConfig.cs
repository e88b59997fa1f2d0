/*
 * Declares the armor mod's settings as static BepInEx config entries and binds them all in one
 * pass from a ConfigFile. Bind must run before any field is read, since every field stays null
 * until then. Most numeric settings go through Number, which files them under the "Mk-I Armor"
 * section with a 0 to 100000 range and an admin-only flag. The keys, the dodge toggle and the
 * Visual settings are bound directly with their own sections. Other code reads live values through
 * these shared fields, so a value changed on an entry at runtime is seen by every reader of that
 * field.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PRIRONOR.ArmorMk.Configuration
{
    /// <summary>
    /// Holds no instance state; each field is a handle that Bind assigns, and calling Bind again
    /// with another ConfigFile points every field at that file's entries.
    /// </summary>
    internal static class ArmorMkConfig
    {
        /// <summary>
        /// Filled only by Bind. Field names often differ from their config keys (Durability is
        /// stored as "Integrity", CannonDamage as "BulletDamage", RunMultiplier as "ManaRun"), so
        /// trace a value from the file by its key, not by the field name.
        /// </summary>
        internal static ConfigEntry<float> Armor;
        internal static ConfigEntry<float> Durability;
        internal static ConfigEntry<float> ShieldBlock;
        internal static ConfigEntry<float> CannonDamage;
        internal static ConfigEntry<float> CannonDurability;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<float> ShieldScale;
        internal static ConfigEntry<float> CannonDamageMultiplier;

        internal static ConfigEntry<float> CannonFireRate;
        internal static ConfigEntry<float> CannonBulletHeat;
        internal static ConfigEntry<float> CannonHeatCooldown;
        internal static ConfigEntry<float> CannonManaPerShot;
        internal static ConfigEntry<float> CannonWearPerShot;
        internal static ConfigEntry<float> CannonBulletSpeed;
        internal static ConfigEntry<float> CannonBulletSize;
        internal static ConfigEntry<float> ShieldDisruptionMana;
        internal static ConfigEntry<float> ShieldDisruptionCooldown;
        internal static ConfigEntry<float> ShieldDisruptionWear;
        internal static ConfigEntry<float> EitrPerSecond;
        internal static ConfigEntry<float> WearPerHit;
        internal static ConfigEntry<float> WearPerSecond;
        internal static ConfigEntry<float> ExtraDamagePerPiece;
        internal static ConfigEntry<float> HealthPerPiece;
        internal static ConfigEntry<float> RunMultiplier;
        internal static ConfigEntry<float> JogMultiplier;
        internal static ConfigEntry<float> JumpMultiplier;
        internal static ConfigEntry<float> SwimMultiplier;
        internal static ConfigEntry<float> HealthRegen;
        internal static ConfigEntry<float> LandingDamage;
        /// <summary>
        /// This is the only bool in the Mk-I Armor section, and it cannot use Number because Number
        /// only builds float entries.
        /// </summary>
        internal static ConfigEntry<bool> DodgeDisabled;
        internal static ConfigEntry<float> IntegrityBase;
        internal static ConfigEntry<float> IntegrityRegen;    // integrity per second.
        internal static ConfigEntry<float> IntegrityRegenDelay; // seconds without hits.
        internal static ConfigEntry<float> EitrPerIntegrity;  // Eitr cost per point repaired.
        internal static ConfigEntry<float> CameraScale;
        internal static ConfigEntry<float> FootstepShake;     // camera shake per step (0 = off)
        internal static ConfigEntry<float> LandingShake;      // camera shake per landing impact
        internal static ConfigEntry<float> Metallic;
        internal static ConfigEntry<float> Glossiness;
        internal static ConfigEntry<Color> Tint;
        internal static ConfigEntry<bool> CameraEffects;
        internal static ConfigEntry<bool> FootstepEffects;
        internal static ConfigEntry<KeyCode> StepKey;
        internal static ConfigEntry<KeyCode> EjectKey;

        internal static void Bind(ConfigFile file)
        {
            // The key "PropulsionKey" differs from the field StepKey. BepInEx matches saved values
            // by section and key, so renaming any key string here leaves values already saved
            // under the old key unused, and the entry starts from its default.
            StepKey = file.Bind("Controls", "PropulsionKey", KeyCode.F, "Mk propulsion while armor is powered.");
            EjectKey = file.Bind("Controls", "EjectKey", KeyCode.U, "Tap to toggle automatic ejection; hold 0.65 seconds to eject.");
            Armor = Number(file, "Armor", 52, "Mk-I armor contribution before its integrated helmet and greaves (+28).");
            // Saved under the key "Integrity", yet it is a separate entry from IntegrityBase;
            // nothing in this class links the two values.
            Durability = Number(file, "Integrity", 600, "Mk-I armor integrity at quality one (author 2026-11-07: 3500 was far too strong).");
            ShieldBlock = Number(file, "ShieldBlock", 100, "Shield base block power.");
            CannonDamage = Number(file, "BulletDamage", 130, "Base cannon bullet damage (+20 per quality).");
            CannonDamageMultiplier = Number(file, "CannonDamageMultiplier", 0.7f, "Cannon bullet damage multiplier.");
            CannonDurability = Number(file, "CannonDurability", 1500, "Cannon durability at quality one.");
            Size = Number(file, "SizeWithMk1", 1.4f, "Player and Mk-I size multiplier.");
            ShieldScale = Number(file, "HandShieldScale", 1.2f, "Shield scale relative to its base model.");
            CannonFireRate = Number(file, "CannonFireRate", 0.15f, "Seconds between firing cycles.");
            CannonBulletHeat = Number(file, "BulletHeat", 25, "Consecutive firing attempts before overheating.");
            CannonHeatCooldown = Number(file, "HeatCooldown", 2, "Seconds to cool from full heat.");
            CannonManaPerShot = Number(file, "ManaPerShot", 4, "Eitr per cannon firing cycle before extra-barrel surcharge.");
            CannonWearPerShot = Number(file, "CannonWearPerShot", 1.5f, "Cannon durability per firing cycle before surcharge.");
            CannonBulletSpeed = Number(file, "BulletSpeed", 75, "Cannon bullet speed in metres per second.");
            CannonBulletSize = Number(file, "BulletSize", 0.75f, "Cannon projectile visual scale.");
            ShieldDisruptionMana = Number(file, "DisruptionMana", 5, "Eitr per shield disruption.");
            ShieldDisruptionCooldown = Number(file, "DisruptionCooldown", 1.5f, "Seconds between shield disruptions.");
            // Per its description this is a fraction, so the default 0.005 is half a percent of
            // shield durability per disruption: 200 disruptions would spend a full shield.
            ShieldDisruptionWear = Number(file, "DisruptionWear", 0.005f, "Fraction of shield durability spent per disruption.");
            EitrPerSecond = Number(file, "ManaPerSecond", 0.5f, "Eitr drain per second while armor is powered.");
            WearPerHit = Number(file, "WearPerHit", 0.02f, "Durability spent per point of damage received.");
            WearPerSecond = Number(file, "WearPerSecond", 0f, "Optional armor durability drain per second.");
            ExtraDamagePerPiece = Number(file, "ExtraDamagePerPiece", 0.15f, "Damage bonus per integrated piece (three total).");
            HealthPerPiece = Number(file, "HealthPerPiece", 30f, "Extra health per Mk-I integrated piece (three total).");
            RunMultiplier = Number(file, "ManaRun", 1.3f, "Powered running multiplier.");
            JogMultiplier = Number(file, "ManaJog", 1.1f, "Powered jogging multiplier.");
            // Bound by hand with a ConfigDescription whose acceptable-value argument is null. It
            // keeps the same admin-only attribute the numeric entries get from Number.
            DodgeDisabled = file.Bind("Mk-I Armor", "DodgeDisabled", true,
                new ConfigDescription("The heavy Mk-I armor cannot dodge-roll. false = dodging allowed.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            JumpMultiplier = Number(file, "ManaJump", 1.7f, "Powered jump multiplier.");
            SwimMultiplier = Number(file, "Swim", 2.5f, "Powered swimming multiplier.");
            HealthRegen = Number(file, "HealthRegen", 0.5f, "Mk-I health regenerated per second while powered.");
            LandingDamage = Number(file, "FallDamage", 40f, "Landing blunt damage per second of fall, capped at three seconds.");
            IntegrityBase = Number(file, "IntegrityBase", 150f, "Armor integrity (its own life bar) for Mk-I; Mk-II multiplies it by its durability factor. Absorbs hits before health.");
            IntegrityRegen = Number(file, "IntegrityRegenPerSecond", 15f, "Integrity restored per second while powered, after the delay without hits.");
            IntegrityRegenDelay = Number(file, "IntegrityRegenDelay", 5f, "Seconds without being hit before the integrity restores.");
            EitrPerIntegrity = Number(file, "EitrPerIntegrity", 0.2f, "Mana (fuel) paid per integrity point restored.");
            // Visual entries skip Number, so they carry no AcceptableValueRange and no admin flag.
            // A value outside the range given in a description, such as Metallic 3, is kept as
            // written.
            CameraEffects = file.Bind("Visual", "ArmorCamera", true, "Adjust camera for the larger armor; restores on removal.");
            FootstepEffects = file.Bind("Visual", "FootstepsShake", true, "Enable heavy footsteps and landing presentation.");
            CameraScale = file.Bind("Visual", "Camera", 1.45f, "Camera distance and height factor.");
            FootstepShake = file.Bind("Visual", "StepShake", 0.8f, "Footstep camera shake; zero disables it.");
            LandingShake = file.Bind("Visual", "FallShake", 0.4f, "Landing camera shake; zero disables it.");
            Metallic = file.Bind("Visual", "Metallic", 0.25f, "How metallic the armor shines (0 = none, 1 = polished steel).");
            Glossiness = file.Bind("Visual", "Glossiness", 0.35f, "Surface smoothness (0 = matte, 1 = polished).");
            // The three-argument Unity Color constructor sets alpha to 1, so only the red, green
            // and blue values of the default are chosen here.
            Tint = file.Bind("Visual", "Tint", new Color(0.95f, 0.85f, 0.7f),
                "Color that multiplies the armor texture (earth tone).");
        }

        /// <summary>
        /// Wraps file.Bind for the numeric Mk-I settings. It fixes the section to "Mk-I Armor" and
        /// attaches an AcceptableValueRange of 0 to 100000, which BepInEx clamps to, so a saved
        /// 250000 reads back as 100000 and -5 as 0. It also marks the entry admin-only through
        /// ConfigurationManagerAttributes.
        /// </summary>
        private static ConfigEntry<float> Number(ConfigFile file, string key, float value, string description)
        {
            return file.Bind("Mk-I Armor", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(0f, 100000f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
