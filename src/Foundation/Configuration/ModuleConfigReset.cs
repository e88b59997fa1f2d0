using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace PRIRONOR.Foundation.Configuration
{
    /// <summary>
    /// "Maintenance / ResetToDefaults" marker: each loaded module whose marker is on has its
    /// settings restored to their defaults, then the marker turns itself off.
    /// </summary>
    internal static class ModuleConfigReset
    {
        private const string Section = "0. Maintenance";
        private const string Key = "ResetToDefaults";
        private const string Prefix = "elriren.mt";

        /// <summary>
        /// Restores every setting of this module's loaded mods to its in-code default when its own
        /// "Maintenance / ResetToDefaults" marker is on, then turns the marker off.
        /// The file is saved once at the end instead of once per setting.
        /// </summary>
        internal static void ApplyAll(ManualLogSource log)
        {
            var done = new HashSet<ConfigFile>();
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                if (info?.Instance == null || info.Metadata == null) continue;
                // Only plugins whose GUID begins with the prefix are touched.
                if (!info.Metadata.GUID.StartsWith(Prefix)) continue;
                var config = info.Instance.Config;
                // Several plugins can share one ConfigFile. The set makes sure each file is reset
                // and saved once.
                if (config == null || !done.Add(config)) continue;
                // Binding creates the marker with a default of false if it is absent, so the
                // switch appears in every matching file.
                var marker = config.Bind<bool>(Section, Key, false, "true = on the next start, every setting of this module returns to its default value; then this switch turns itself off.");
                if (!marker.Value) continue;
                // Autosave is paused during the loop so the file is written once. The previous
                // setting is restored before the explicit Save.
                bool save = config.SaveOnConfigSet;
                config.SaveOnConfigSet = false;
                int restored = 0;
                foreach (var entry in config)
                {
                    var setting = entry.Value;
                    // The marker is skipped here so it is neither counted as restored nor reset
                    // before being switched off below.
                    if (setting == null || setting == marker) continue;
                    if (!Equals(setting.BoxedValue, setting.DefaultValue))
                    {
                        setting.BoxedValue = setting.DefaultValue;
                        restored++;
                    }
                }
                marker.Value = false;
                config.SaveOnConfigSet = save;
                config.Save();
                log?.LogInfo(info.Metadata.Name + ": " + restored + " settings restored to defaults (ResetToDefaults).");
            }
        }
    }
}
