/*
 * BepInEx entry point for the mod. Awake loads translations, binds config and adds two console
 * commands. OnEnable sets up badges, an always-show vitals rule, Harmony patches, conversation
 * leases and a persistent runtime object that holds the world components; each step is guarded so
 * repeated enables do not duplicate it. OnDisable tears the same pieces down. Creature and
 * monument prefabs are registered once, when Jotunn reports that vanilla prefabs are available.
 */
using System;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Badigadi;
using PRIRONOR.SevenPowers.DeathGod;
using PRIRONOR.SevenPowers.DemonGod;
using PRIRONOR.SevenPowers.Kalman;
using PRIRONOR.SevenPowers.Localization;
using PRIRONOR.SevenPowers.Monument;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.Ranking;
using PRIRONOR.SevenPowers.SwordGod;
using PRIRONOR.SevenPowers.TechniqueGod;
using PRIRONOR.SevenPowers.Vfx;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    [BepInPlugin(Guid, "MT Seven Powers", Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency("elriren.mt.foundation", "0.2.81")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class SevenPowersPlugin : BaseUnityPlugin
    {
        public const string Guid = "elriren.mt.sevenpowers";
        public const string Version = "0.1.28";

        private Harmony _harmony;
        private GameObject _runtime;
        private bool _prefabsRegistered;
        private IDisposable _conversationLease;
        private IDisposable _badigadiConversationLease;
        private IDisposable _alwaysShow;

        private void Awake()
        {
            Tr.Load();
            SevenPowersConfig.Bind(Config);
            CommandManager.Instance.AddConsoleCommand(new RankingCommand());
            CommandManager.Instance.AddConsoleCommand(new OrstedDebugCommand());
        }

        private void OnEnable()
        {
            PowerBadges.Enable();
            if (_alwaysShow == null)
                _alwaysShow = NpcVitals.RegisterAlwaysShow(c =>
                {
                    if (Player.m_localPlayer == null) return false;
                    var b = c.GetComponent<OrstedBrain>();
                    return b != null && b.Order == OrstedOrder.Follow
                        && b.LeaderPlayerId == Player.m_localPlayer.GetPlayerID();
                });
            // Removing before adding keeps a single subscription across enable cycles.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            // Patches are applied once per enable; OnDisable unpatches and nulls _harmony, so the
            // next enable applies them again.
            if (_harmony == null)
            {
                _harmony = new Harmony(Guid);
                ModulePatches.Apply(_harmony, typeof(SevenPowersPlugin).Assembly,
                    "MT.SevenPowers");
            }
            // Both conversation leases are taken together, keyed on the first one, and only when
            // the foundation exposes its conversation service.
            if (_conversationLease == null &&
                MTFoundationPlugin.TryGetConversation(out IConversationService conversations))
            {
                _conversationLease = conversations.Register(Orsted.OrstedConversation.Instance, 10);
                _badigadiConversationLease = conversations.Register(BadigadiConversation.Instance, 10);
            }
            if (_runtime == null)
            {
                _runtime = new GameObject("MT_SevenPowers_Runtime");
                // DontDestroyOnLoad keeps the runtime components alive across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(_runtime);
                _runtime.AddComponent<PowerFxPool>();
                _runtime.AddComponent<MonolithPlacer>();
                _runtime.AddComponent<MonumentWindow>();
                _runtime.AddComponent<PowerLocationMap>();
                // Map pins are skipped on headless servers, which have no GUI.
                if (!GUIManager.IsHeadless())
                    _runtime.AddComponent<MonumentMapPins>();
                _runtime.AddComponent<PowerRecognition>();
                _runtime.AddComponent<OrstedEncounters>();
                _runtime.AddComponent<BadigadiEncounters>();
                _runtime.AddComponent<PowerEncounters>();
            }
        }

        private void OnDisable()
        {
            PowerBadges.Disable();
            _alwaysShow?.Dispose();
            _alwaysShow = null;
            // Also unsubscribes here, in case the plugin is disabled before vanilla prefabs become
            // available.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            PowersMonument.Unregister();
            _conversationLease?.Dispose();
            _conversationLease = null;
            _badigadiConversationLease?.Dispose();
            _badigadiConversationLease = null;
            if (_runtime != null)
            {
                UnityEngine.Object.Destroy(_runtime);
                _runtime = null;
            }
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        private void RegisterPrefabs()
        {
            // Unsubscribes at once and latches _prefabsRegistered. Re-enabling subscribes again,
            // so the flag is what keeps each prefab registered only once per plugin instance.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            if (_prefabsRegistered) return;
            _prefabsRegistered = true;
            TechniqueGodCreature.Register();
            OrstedCreature.Register();
            BadigadiCreature.Register();
            DemonGodCreature.Register();
            DeathGodCreature.Register();
            SwordGodCreature.Register();
            KalmanCreature.Register();
            PowersMonument.Register();
        }
    }

    internal sealed class RankingCommand : ConsoleCommand
    {
        public override string Name => "potencias";
        public override string Help => "Shows the Seven Great Powers monument for this world";
        public override void Run(string[] args)
        {
            // The same table goes to the console and to chat; either is skipped when that UI
            // instance is absent.
            string table = PowerRanking.BuildTable();
            Console.instance?.Print(table);
            Chat.instance?.AddString(table);
        }
    }

    internal sealed class OrstedDebugCommand : ConsoleCommand
    {
        public override string Name => "mt_orsted_debug";

        public override string Help =>
            "Toggle: show over Orsted's head (and in the console) what he decides and why";

        public override void Run(string[] args)
        {
            // The flag is static, so toggling it affects every OrstedBrain at once.
            OrstedBrain.DebugDecisions = !OrstedBrain.DebugDecisions;
            Console.instance?.Print("Orsted debug: " + (OrstedBrain.DebugDecisions ? "ON" : "OFF"));
        }
    }
}
