/*
 * BepInEx entry point for the HUD module. Awake loads translations, preloads the tōki HUD look
 * unless running headless, binds every setting into static ConfigEntry properties that other HUD
 * code reads, then moves values out of an older config section. OnEnable applies the module's
 * Harmony patches, subscribes to ShowHud changes, builds a HudBarSession from the foundation's
 * presentation leases and action registry, and attaches the Valheim HUD integration and skill
 * wheel components. OnDisable and OnDestroy both run Stop, which undoes each of those steps, so a
 * later OnEnable starts over from scratch.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Hud.Kernel
{
    /// <summary>Presentation layer of Mushoku Tensei: health/stamina/mana bars plus Valheim quickbar rendering.</summary>
    [BepInPlugin(Guid, "MT HUD", Version)]
    [BepInDependency("elriren.mt.foundation", "0.2.176")]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    public sealed class MTHudPlugin : BaseUnityPlugin
    {
        public const string Guid = "elriren.mt.hud";
        public const string Version = "0.2.43";

        /// <summary>
        /// Static so any HUD class can read them; they stay null until Awake binds them.
        /// </summary>
        public static ConfigEntry<bool>    ShowHud { get; private set; }
        public static ConfigEntry<bool>    ReplaceValheim { get; private set; }
        public static ConfigEntry<bool>    FullHud { get; private set; }
        public static ConfigEntry<bool>    NumbersOnBars { get; private set; }
        public static ConfigEntry<float>   Scale { get; private set; }
        public static ConfigEntry<float>   DamageNumberRange { get; private set; }
        public static ConfigEntry<float>   BarScale { get; private set; }
        public static ConfigEntry<float>   StatusScale { get; private set; }
        public static ConfigEntry<bool>    Corners { get; private set; }
        public static ConfigEntry<string>  BarStyleV2 { get; private set; }
        public static ConfigEntry<bool>    HideCombatHints { get; private set; }
        public static ConfigEntry<bool>    SkillsWithAlt { get; private set; }
        /// <summary>Key that opens the radial skill wheel (hold to navigate, release to invoke). Default Q.</summary>
        public static ConfigEntry<KeyCode> SkillWheelKey { get; private set; }

        private PRIRONOR.Hud.Bar.HudBarSession  _session;
        private PRIRONOR.Hud.Visual.ValheimHudIntegration _valheimHud;
        private PRIRONOR.Hud.Wheel.SkillWheelRenderer    _wheelRenderer;
        private HarmonyLib.Harmony        _harmony;

        private void Awake()
        {
            // Load the language packs before any HUD text is resolved.
            Localization.Tr.Load();

            // Preload the tōki HUD appearance at the loading screen. Headless servers never render, so skip it.
            if (!GUIManager.IsHeadless()) Visual.ToukiHudAppearance.Preload();

            // BepInEx holds ranged values inside their AcceptableValueRange, here 5 to 60 metres.
            DamageNumberRange = Config.Bind("CombatNumbers", "VisibleRange", 25f,
                new ConfigDescription("Local damage-number visibility radius in metres. Does not change damage or status effects.",
                    new AcceptableValueRange<float>(5f, 60f)));
            ShowHud           = Config.Bind("Interface", "ShowHud", true,
                new ConfigDescription("Show the Mushoku Tensei HUD. false = only Valheim's own HUD: no skill row, tōki bar or slot marks."));
            ReplaceValheim    = Config.Bind("Interface", "ReplaceValheim", false,
                new ConfigDescription("true = Mushoku Tensei's own health, stamina, mana and tōki bars replace Valheim's (the rest of the HUD stays like Valheim). false = Valheim's bars."));
            FullHud           = Config.Bind("Interface", "FullHud", false,
                new ConfigDescription("«Full» profile: also hides Valheim's food, status and hotbar and draws Mushoku Tensei's own."));
            NumbersOnBars     = Config.Bind("Interface", "NumbersOnBars", true,
                new ConfigDescription("Show the numbers (current / max) inside the resource bars."));
            Scale             = Config.Bind("Interface", "Scale", 1f,
                new ConfigDescription("HUD size (on top of the resolution scaling).", new AcceptableValueRange<float>(0.5f, 2f)));
            BarScale          = Config.Bind("Interface", "BarScale", 1f,
                new ConfigDescription("Size of the skill bar.", new AcceptableValueRange<float>(0.5f, 2f)));
            StatusScale       = Config.Bind("Interface", "StatusScale", 1.4f,
                new ConfigDescription("Size of the active status icons (top right).", new AcceptableValueRange<float>(0.6f, 2.5f)));
            Corners           = Config.Bind("Interface", "Corners", false,
                new ConfigDescription("Show the carved wooden corner pieces at the bottom corners."));
            // AcceptableValueList limits the frame style to the three listed names.
            BarStyleV2        = Config.Bind("Interface", "BarStyleV2", "Simple",
                new ConfigDescription("Frame of the health/stamina/mana/tōki bars: Simple, Piedra or Bronce.",
                    new AcceptableValueList<string>("Simple", "Piedra", "Bronce")));
            HideCombatHints   = Config.Bind("Interface", "HideCombatHints", true,
                new ConfigDescription("With own bars (ReplaceValheim) or the full profile, hide Valheim's combat key hints at the bottom («Attack Mouse-1…»), which cover the 1–8 bar."));
            SkillsWithAlt     = Config.Bind("Interface", "SkillsWithAlt", false,
                new ConfigDescription("Swap hotbar keys: true = 1-8 items and Alt+1-8 skills; false = 1-8 skills and Alt+1-8 items."));
            SkillWheelKey     = Config.Bind("Interface", "SkillWheelKey", KeyCode.Q,
                new ConfigDescription("Key to open the radial skill wheel (default Q). Hold to navigate, release or click to invoke."));

            // Runs after every Bind because the migration copies only keys already bound under the
            // new section.
            MigrateLegacySection("1. General", "Interface");
        }

        private void MigrateLegacySection(string oldSection, string newSection)
        {
            // First pass: inside the old section each 'key = value' line is applied to the same
            // key under the new section, if that key is bound. Example: 'ShowHud = false' under
            // [1. General] sets Interface/ShowHud to false.
            var path = Config.ConfigFilePath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;
            var oldHeader = "[" + oldSection + "]";
            var inOld = false; var found = false; var migrated = 0;
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // Any header switches the state; found records whether the old header appeared at
                // all.
                if (line.StartsWith("[")) { inOld = line == oldHeader; found |= inOld; continue; }
                if (!inOld || line.Length == 0 || line.StartsWith("#")) continue;
                var equals = line.IndexOf('=');
                // Lines with no '=' or starting with '=' have no key and are skipped.
                if (equals <= 0) continue;
                var key = new ConfigDefinition(newSection, line.Substring(0, equals).Trim());
                if (!Config.ContainsKey(key)) continue;
                Config[key].SetSerializedValue(line.Substring(equals + 1).Trim());
                migrated++;
            }
            // Without the old header the file is left untouched.
            if (!found) return;
            // Saving first puts the migrated values on disk, since the second pass and Reload both
            // read the file back; keys not bound under the new section are not carried over.
            Config.Save();
            var lines = new System.Collections.Generic.List<string>();
            inOld = false;
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[")) inOld = line == oldHeader;
                // Second pass keeps every line outside the old section, dropping its header and
                // all lines up to the next header.
                if (!inOld) lines.Add(raw);
            }
            System.IO.File.WriteAllLines(path, lines.ToArray());
            Config.Reload();
            Logger.LogInfo("Migrated " + migrated + " HUD settings from [" + oldSection + "] to [" + newSection + "].");
        }

        private void OnEnable()
        {
            // Subscribed and patched on every enable, because Stop undoes both.
            ShowHud.SettingChanged += OnSettingChanged;
            // A fresh Harmony instance per enable; UnpatchSelf in Stop removes only the patches
            // made under this id.
            _harmony  = new HarmonyLib.Harmony(Guid);
            Foundation.Public.Kernel.ModulePatches.Apply(_harmony, typeof(MTHudPlugin).Assembly, "MT.Hud");

            Foundation.Kernel.MTFoundationPlugin.TryGetPresentation(out var presentationLeases);
            Foundation.Kernel.MTFoundationPlugin.TryGetActions(out var actions);
            // Rebuilt on each enable; the visibility delegate reads ShowHud.Value at call time, so
            // later changes are seen without rebuilding.
            _session = new PRIRONOR.Hud.Bar.HudBarSession(
                presentationLeases,
                actions,
                () => ShowHud.Value);
            // Components are added only when absent; Stop destroys them and clears the fields, so
            // a re-enable adds new ones.
            if (_valheimHud == null)
                _valheimHud = gameObject.AddComponent<Visual.ValheimHudIntegration>();
            if (_wheelRenderer == null)
                _wheelRenderer = gameObject.AddComponent<Wheel.SkillWheelRenderer>();
            Logger.LogInfo("MT HUD 0.2.2 initialized (Valheim Native Skill Row + Touki Bar + Skill Wheel Q active; v2).");
        }

        private void OnSettingChanged(object sender, System.EventArgs e)
        {
            // Does nothing while no session exists.
            _session?.UpdateLeaseState();
        }

        private void OnDisable()
        {
            Stop();
        }

        private void OnDestroy()
        {
            Stop();
        }

        /// <summary>
        /// Both OnDisable and OnDestroy call this, so each step checks for null and clears its
        /// field, and a second call does nothing.
        /// </summary>
        private void Stop()
        {
            if (ShowHud != null)
                ShowHud.SettingChanged -= OnSettingChanged;
            _session?.Dispose();
            _session = null;
            if (_valheimHud != null)
            {
                Destroy(_valheimHud);
                _valheimHud = null;
            }
            if (_wheelRenderer != null)
            {
                Destroy(_wheelRenderer);
                _wheelRenderer = null;
            }
            if (_harmony != null)
            {
                // OnEnable applies the patches again after a disable and re-enable.
                _harmony.UnpatchSelf();
                _harmony = null;
            }
        }
    }
}
