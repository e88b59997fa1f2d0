/*
 * Serves as the monster module's entry point. On startup it loads translations, binds the
 * configuration, registers the two console commands, starts the supporting systems and applies its
 * Harmony patches. The loot policy and effect badges are registered in OnEnable and released in
 * OnDisable. OnDestroy runs OnDisable as well and then undoes everything Awake set up. Each
 * registration returns an IDisposable that is kept in a field until it is released.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Monsters.Loot;
using PRIRONOR.Monsters.MiniBosses;
using PRIRONOR.Monsters.Patches;
using PRIRONOR.Monsters.Localization;
using PRIRONOR.Monsters.Presentation;
using PRIRONOR.Monsters.Tactics;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Loot;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Monsters.Kernel
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("elriren.mt.foundation", "0.2.175")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class MTMonstersPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "elriren.mt.monsters";
        public const string PluginName = "MT Monsters";
        public const string PluginVersion = "0.1.59";

        private System.IDisposable _lootPolicy;

        private Harmony _harmony;
        private System.IDisposable[] _perceptionRules;
        private System.IDisposable _effectBadges;

        /// <summary>
        /// Disposes each registered rule, tolerating null entries, then drops the array so that a
        /// second call does nothing.
        /// </summary>
        private void DisposePerceptionRules()
        {
            if (_perceptionRules == null) return;
            for (int i = 0; i < _perceptionRules.Length; i++) _perceptionRules[i]?.Dispose();
            _perceptionRules = null;
        }

        private void OnEnable()
        {
            // Unity calls Awake before the first OnEnable, so these registrations happen after
            // Awake's setup. Disabling and re-enabling the component registers them again.
            _lootPolicy = CreatureLoot.RegisterPolicy(new MonsterLootPolicy());
            _effectBadges = ActorEffectRegistry.Register("monsters", new[] { new ActorEffectDefinition(
                "rage", "effect_fury", 55, new[] { "MT_Monsters_SpeciesRage" }),
                new ActorEffectDefinition("pursuit", "effect_speed", 45, new[] { "MT_Monsters_SpeciesPursuit" }),
                new ActorEffectDefinition("venom", "effect_poison", 50, new[] { "MT_Monsters_SpeciesVenom" }),
                new ActorEffectDefinition("harden", "effect_stone_armor", 50, new[] { "MT_Monsters_SpeciesHarden" }),
                new ActorEffectDefinition("bark", "effect_shield", 55, new[] { "MT_Monsters_BarkWard" }),
                new ActorEffectDefinition("roots", "effect_root", 65, new[] { "MT_Monsters_RunicRoots" }) });
        }

        private void OnDisable()
        {
            _lootPolicy?.Dispose();
            _lootPolicy = null;
            _effectBadges?.Dispose();
            _effectBadges = null;
        }

        private void Awake()
        {
            // Translations load first so that later setup steps can already look up text through
            // Tr.
            Tr.Load();
            MonstersConfig.Bind(Config);
            CommandManager.Instance.AddConsoleCommand(new MonsterPowerCommand());
            CommandManager.Instance.AddConsoleCommand(new MonsterHumanoidCommand());
            SpeciesBoost.Initialize();
            ShamanStatusEffects.Initialize();
            PowerTelegraphPool.Initialize(transform);
            MonsterBodyShaderView.PreloadResources();
            // The squad ticker is a component on the plugin's own GameObject, so it lives and is
            // destroyed with the plugin.
            gameObject.AddComponent<MonsterSquadTicker>();
            _harmony = new Harmony(PluginGuid);
            ModulePatches.Apply(_harmony, typeof(MTMonstersPlugin).Assembly, "MT.Monsters");
            // The perception rule is registered once here and released only in OnDestroy, unlike
            // the registrations made in OnEnable.
            _perceptionRules = new[] { NpcPerceptionRules.Register(
                new ShadowNpcHostilityRule(), 20) };
            Logger.LogInfo("MT.Monsters v" + PluginVersion + " initialized.");
        }

        private void OnDestroy()
        {
            // OnDisable nulls its fields after disposing them, so calling it again here, after
            // Unity's own OnDisable call, releases nothing twice.
            OnDisable();
            MonsterSquadCoordinator.Clear();
            DisposePerceptionRules();
            _harmony?.UnpatchSelf();
            SpeciesBoost.Shutdown();
            ShamanStatusEffects.Shutdown();
            PowerTelegraphPool.Shutdown();
            MonsterBodyShaderView.ReleaseResources();
        }
    }
}
