using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PRIRONOR.Foundation.Npc;
using UnityEngine;

namespace PRIRONOR.Foundation.Configuration
{
    /// <summary>
    /// Locally controllable, reversible performance levers ("Performance", applied whenever a
    /// setting changes, so a change takes effect without restarting). This machine's settings
    /// govern what it simulates.
    /// </summary>
    internal static class PerformanceSettings
    {
        private const string Section = "Performance";

        /// <summary>
        /// The game's own creature name plates and health bars appear within 10 m.
        /// The value is applied when EnemyHud awakes and on the slider, and the game's own
        /// distance stays untouched at the default.
        /// </summary>
        internal const float GameNameplateDistance = 10f;

        private static ConfigEntry<FarNpcAi> _farNpcAi;
        private static ConfigEntry<float> _nameplateDistance;
        private static EnemyHud _hud;
        private static float _hudOriginalDistance;

        internal static void Bind(ConfigFile config)
        {
            // Binding happens once; later calls keep the entries of the first config file.
            if (_farNpcAi != null) return;
            _farNpcAi = config.Bind(Section, "FarNpcAi", FarNpcAi.Normal, "How often NPCs and creatures far from every player re-choose what to do outside combat. Normal: every 0.5 s from 30 m and every 1 s from 60 m. Saving: twice as long, for crowded camps and villages. NPCs near a player and anyone in combat always react at full speed. Applies to the NPCs this machine simulates.");
            _farNpcAi.SettingChanged += (_, __) => ApplyAi();
            _nameplateDistance = config.Bind(Section, "NameplateDistance", GameNameplateDistance,
                new ConfigDescription("Metres within which names and health bars of creatures and NPCs appear (game default 10; bosses keep the game's own distance). Lower shows fewer bars at once in crowds.",
                    new AcceptableValueRange<float>(5f, 40f)));
            // Applies only to the current HUD instance. When no HUD exists the argument is null,
            // which ApplyNameplateDistance ignores.
            _nameplateDistance.SettingChanged += (_, __) => ApplyNameplateDistance(EnemyHud.instance);
            ApplyAi();
        }

        private static void ApplyAi()
        {
            NpcIntentArbitrator.SavingQuality = _farNpcAi != null && _farNpcAi.Value == FarNpcAi.Saving;
        }

        /// <summary>
        /// Writes the game's own field; at the default value the distance the game used on
        /// this HUD is restored.
        /// </summary>
        internal static void ApplyNameplateDistance(EnemyHud hud)
        {
            if (hud == null || _nameplateDistance == null) return;
            // The original distance is captured the first time each HUD instance is seen, so a new
            // EnemyHud gets its own baseline.
            if (hud != _hud)
            {
                _hud = hud;
                _hudOriginalDistance = hud.m_maxShowDistance;
            }
            float value = _nameplateDistance.Value;
            // At the 10 m default, the captured game value is written back instead of 10. For
            // example, a slider of 10 restores whatever the HUD had, and 25 writes 25. The allowed
            // range is 5 to 40.
            hud.m_maxShowDistance = Mathf.Approximately(value, GameNameplateDistance) ? _hudOriginalDistance : value;
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "Awake")]
    internal static class NameplateDistancePatch
    {
        /// <summary>
        /// Runs after Awake, so the game's own initial distance is in place to be captured before
        /// it is overridden.
        /// </summary>
        private static void Postfix(EnemyHud __instance)
        {
            PerformanceSettings.ApplyNameplateDistance(__instance);
        }
    }
}
