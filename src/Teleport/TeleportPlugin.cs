/*
 * Starts the teleport module under BepInEx. Awake binds three admin-only settings and loads
 * translations, adds UI components only when a display exists and the circle generator in every
 * case, applies Harmony patches, and waits for vanilla prefabs to register circles and scrolls.
 * OnEnable and OnDisable switch Running and the temple builder registration, and OnDisable also
 * cancels travel and pending requests. OnDestroy runs that disable path again, resets discovery
 * and removes the patches.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Teleport.Circles;
using PRIRONOR.Teleport.Items;
using PRIRONOR.Teleport.Localization;
using PRIRONOR.Teleport.Persistence;
using PRIRONOR.Teleport.UI;

namespace PRIRONOR.Teleport
{
    /// <summary>
    /// Every peer must have the mod with a matching minor version.
    /// </summary>
    [BepInPlugin(TeleportPlugin.Guid, "MT Teleport", TeleportPlugin.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [BepInDependency("elriren.mt.foundation", "0.2.113")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public sealed class TeleportPlugin : BaseUnityPlugin
    {
        public const string Guid = "elriren.mt.teleport";
        public const string Version = "0.1.23";
        /// <summary>
        /// Static config entries read by other parts of the module.
        /// </summary>
        internal static ConfigEntry<bool> Buildable;
        internal static ConfigEntry<bool> AncientCircles;
        internal static ConfigEntry<int> ScrollPrice;

        private Harmony _harmony;
        private World.CircleTemplePlacement _temples;
        private IDisposable _templeRegistration;

        /// <summary>True while the plugin is enabled.</summary>
        internal static bool Running { get; private set; }

        private void Awake()
        {
            // Read only once in Register, so a change takes effect after a restart.
            Buildable = Config.Bind("Circles", "BuildableWithHammer", true,
                new ConfigDescription("Add the teleport circle to the hammer (Misc). No-cost mode places it without materials; blueprints capture it. Restart to apply.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            AncientCircles = Config.Bind("Circles", "AncientCirclesInWorld", true,
                new ConfigDescription("Generate ancient circles on dry flat land and Sealed Tower rooftops. Server decides.",
                    null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Values outside 1 to 999 are clamped by the range.
            ScrollPrice = Config.Bind("Scroll", "TraderPrice", 60,
                new ConfigDescription("Gold price at vanilla traders.",
                    new AcceptableValueRange<int>(1, 999), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            Tr.Load();
            // Headless servers skip the window, feedback, travel presentation and map pins; world
            // generation is added everywhere.
            if (!GUIManager.IsHeadless())
            {
                gameObject.AddComponent<CircleWindow>();
                gameObject.AddComponent<CircleActivationFeedback>();
                gameObject.AddComponent<Travel.VoidTravelPresentation>();
                gameObject.AddComponent<CircleMapPins>();
            }
            gameObject.AddComponent<World.CircleGenerator>();
            _harmony = new Harmony(Guid);
            ModulePatches.Apply(_harmony, typeof(TeleportPlugin).Assembly, "MT.Teleport");
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        /// <summary>Binds the temple placement against whichever foundation build owns the core this session.</summary>
        private void OnEnable()
        {
            Running = true;
            // Binds the temple builder only when the foundation offers world construction and no
            // builder is registered yet; otherwise an existing builder stays.
            if (MTFoundationPlugin.TryGetWorldConstruction(out var service) && Public.TeleportApi.TempleBuilder == null)
            {
                _temples = new World.CircleTemplePlacement(service);
                _templeRegistration = Public.TeleportApi.RegisterTempleBuilder(_temples);
            }
        }

        /// <summary>Cancels travel and pending requests and releases the temple registration.</summary>
        private void OnDisable()
        {
            Running = false;
            Travel.CircleTravel.Cancel();
            Travel.CircleNetwork.CancelPending();
            // The registration is released before the placement it points to is disposed.
            _templeRegistration?.Dispose();
            _templeRegistration = null;
            _temples?.Dispose();
            _temples = null;
        }

        private void Register()
        {
            // Unsubscribes first, so prefab registration runs once per session.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            CircleRegistrar.Register(Buildable.Value);
            TeleportScroll.Register();
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Disposals are null-checked and fields nulled, so repeating OnDisable here is
            // harmless.
            OnDisable();
            CircleDiscovery.Reset();
            _harmony?.UnpatchSelf();
        }
    }
}
