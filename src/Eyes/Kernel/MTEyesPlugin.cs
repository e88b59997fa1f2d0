/*
 * Plugin entry point. It loads the translations, binds the Far Sight key, schedules item
 * registration for when the vanilla prefabs are available, and adds the eye controllers to the
 * plugin's GameObject. It then applies the Harmony patches, and OnDestroy removes them again.
 * Network compatibility requires every peer to have the mod, with the version matched down to the
 * minor number.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Eyes.FarSight;
using PRIRONOR.Eyes.Foresight;
using PRIRONOR.Eyes.Identification;
using PRIRONOR.Eyes.Items;
using PRIRONOR.Eyes.Localization;
using PRIRONOR.Eyes.ThirdEye;
using PRIRONOR.Foundation.Public.Kernel;
using UnityEngine;

namespace PRIRONOR.Eyes.Kernel;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("elriren.mt.foundation", "0.2.54")]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class MTEyesPlugin : BaseUnityPlugin
{
    public const string Guid = "elriren.mt.eyes";
    public const string Name = "MT.Eyes";
    public const string Version = "0.1.17";
    /// <summary>
    /// Kept so that OnDestroy can unpatch.
    /// </summary>
    private Harmony? _harmony;

    public static ConfigEntry<KeyCode> FarSightKey { get; private set; } = null!;

    private void Awake()
    {
        // Loaded first so that translation lookups work for anything that runs afterwards.
        Tr.Load();
        FarSightKey = Config.Bind("Keys", "FarSight", KeyCode.V, "Hold to activate the Eye of Far Sight (only with the eye equipped).");
        // A None binding is replaced by V, and the new value is written back to the config.
        if (FarSightKey.Value == KeyCode.None)
        {
            FarSightKey.Value = KeyCode.V;
        }
        // Register removes itself from the event after it has run.
        PrefabManager.OnVanillaPrefabsAvailable += EyeItems.Register;
        gameObject.AddComponent<ForesightController>();
        // The controller receives the key value as it is at startup.
        gameObject.AddComponent<FarSightController>().ConfigureKey(FarSightKey.Value);
        gameObject.AddComponent<IdentificationController>();
        gameObject.AddComponent<ThirdEyeAttachment>();
        _harmony = new Harmony(Guid);
        ModulePatches.Apply(_harmony, typeof(MTEyesPlugin).Assembly, Name);
        Logger.LogInfo("MT.Eyes v" + Version + " loaded successfully.");
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }

    // The Foresight eyes react to animation triggers.
    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
    private static class ZSyncAnimationTriggerPatch
    {
        /// <summary>
        /// Runs after every ZSyncAnimation.SetTrigger call and passes the animator and the trigger
        /// name on.
        /// </summary>
        private static void Postfix(ZSyncAnimation __instance, string name)
        {
            ForesightController.OnAnimationTrigger(__instance, name);
        }
    }
}
