/*
 * Bootstraps the villages module as a BepInEx plugin. On load it reads translations and subscribes
 * to Jotunn's vanilla-prefab event. When that event fires, it registers the villager and hearth
 * prefabs once and attaches the dialogue window, greeter, discovery service and cell spawner as
 * components on the plugin's own GameObject. Enable and disable switch those components on and off
 * together, and take or release a conversation registration with the Foundation plugin, so Unity's
 * lifecycle calls drive the whole module. The module's embedded resources are read through a fixed
 * name prefix.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.Villages.Dialogue;
using PRIRONOR.Villages.Localization;
using PRIRONOR.Villages.Villagers;
using PRIRONOR.Villages.World;

namespace PRIRONOR.Villages
{
    /// <summary>
    /// Every client must have the mod, with Jotunn checking versions at minor-version strictness.
    /// </summary>
    [BepInPlugin(MTVillagesPlugin.Guid, "MT Villages", MTVillagesPlugin.Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [BepInDependency("elriren.mt.foundation", "0.2.113")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class MTVillagesPlugin : BaseUnityPlugin
    {
        public const string Guid          = "elriren.mt.villages";
        public const string Version       = "0.1.25";

        /// <summary>
        /// Guards RegisterPrefabs so registration and component creation run once, even if the
        /// vanilla-prefab event fires again.
        /// </summary>
        private bool _prefabsRegistered;
        private VillageCellSpawner _spawner;
        private VillagerDialogueWindow _window;
        private VillagerGreeter _greeter;
        private VillageDiscoveryService _discovery;
        /// <summary>
        /// Lease from Foundation's conversation service; it is disposed in OnDisable to release the
        /// registration.
        /// </summary>
        private IDisposable _conversationLease;

        private void Awake()
        {
            Tr.Load();
            // Component creation waits for RegisterPrefabs, which runs when Jotunn reports that
            // vanilla prefabs are available.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
        }

        private void OnEnable()
        {
            // The null check keeps a repeated enable from registering the conversation twice; if
            // Foundation offers no conversation service, no registration is made.
            if (_conversationLease == null
                && MTFoundationPlugin.TryGetConversation(out IConversationService conversation))
                _conversationLease = conversation.Register(
                    VillagerConversation.Instance, 20);

            if (_window != null) _window.enabled = true;
            if (_greeter != null) _greeter.enabled = true;
            if (_discovery != null) _discovery.enabled = true;
            // On the first enable after Awake the components do not exist yet, so this returns
            // early and RegisterPrefabs initialises the spawner later; on a re-enable, Initialize
            // restarts the scan coroutine that the spawner's OnDisable stopped.
            if (_spawner == null) return;
            _spawner.enabled = true;
            _spawner.Initialize(Logger);
        }

        private void OnDisable()
        {
            // Clearing the field after disposal lets a later OnEnable register the conversation
            // again.
            _conversationLease?.Dispose();
            _conversationLease = null;
            if (_spawner != null) _spawner.enabled = false;
            if (_window != null) _window.enabled = false;
            if (_greeter != null) _greeter.enabled = false;
            if (_discovery != null) _discovery.enabled = false;
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            // Running OnDisable here again is harmless: the lease is null-checked and the
            // components are only set to disabled.
            OnDisable();
        }

        private void RegisterPrefabs()
        {
            if (_prefabsRegistered) return;
            _prefabsRegistered = true;
            VillagerPrefabRegistrar.Register(Logger);
            VillageHearthPrefabRegistrar.Register(Logger);
            if (_window == null) _window = gameObject.AddComponent<VillagerDialogueWindow>();
            if (_greeter == null) _greeter = gameObject.AddComponent<VillagerGreeter>();
            if (_discovery == null)
                _discovery = gameObject.AddComponent<VillageDiscoveryService>();
            if (_spawner == null) _spawner = gameObject.AddComponent<VillageCellSpawner>();
            // Initialize starts the scan coroutine only when none is running, so calling it here
            // and again in OnEnable does not start two loops.
            _spawner.Initialize(Logger);
        }
    }

    /// <summary>
    /// Passes this module's resource prefix to Foundation's embedded-resource helpers for the given
    /// assembly.
    /// </summary>
    internal static class ModuleResources
    {
        internal const string Prefix = "MT.Villages/";

        internal static Stream Open(Assembly assembly, string name)
            => Embedded.EmbeddedResources.Open(assembly, name, Prefix);

        internal static string[] Names(Assembly assembly)
            => Embedded.EmbeddedResources.Names(assembly, Prefix);
    }
}
