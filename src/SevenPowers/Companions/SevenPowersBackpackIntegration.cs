/*
 * Gives Orsted NPCs a backpack workflow. On enable it registers NpcBackpackApi.TryGive with the
 * Orsted inventory API, patches OrstedBrain.Start and configures every brain already in the scene;
 * brains that start later are configured by the postfix. Disabling disposes the registration and
 * removes this module's patches.
 */
using BepInEx;
using HarmonyLib;
using PRIRONOR.Companions.Public;
using PRIRONOR.SevenPowers.Public;
using System;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Companions
{
    /// <summary>
    /// Standalone handoff. The Orsted brain owns the allegiance truth; this bridge only exposes it to the
    /// tool's universal given-item workflow.
    /// </summary>
    [BepInPlugin(Guid, "MT Seven Powers Companions", Version)]
    [BepInDependency("elriren.mt.sevenpowers", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("elriren.mt.companions", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class SevenPowersBackpackIntegration : BaseUnityPlugin
    {
        public const string Guid = "elriren.mt.sevenpowers.companions";
        public const string Version = "0.1.0";

        private IDisposable _inventory;
        private Harmony _harmony;

        private void OnEnable()
        {
            // The handle is kept so that OnDisable can withdraw this registration.
            _inventory = OrstedInventoryApi.Register(NpcBackpackApi.TryGive, null);
            _harmony = new Harmony(Guid);
            // Patching before the scene scan means brains that start after the scan are still
            // reached through the postfix.
            Foundation.Public.Kernel.ModulePatches.Apply(_harmony,
                typeof(SevenPowersBackpackIntegration).Assembly,
                typeof(SevenPowersBackpackIntegration).Namespace);

            var brains = UnityEngine.Object.FindObjectsByType<PRIRONOR.SevenPowers.Orsted.OrstedBrain>(FindObjectsSortMode.None);
            for (int index = 0; index < brains.Length; index++) Configure(brains[index]);
        }

        private void OnDisable()
        {
            _inventory?.Dispose();
            _inventory = null;
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        internal static void Configure(PRIRONOR.SevenPowers.Orsted.OrstedBrain brain)
        {
            if (brain == null) return;
            // The values 500 and false are passed as given. The predicate permits a give only
            // while the brain exists and is allied, its character is alive, and the player is the
            // leader or no leader is set (id 0).
            NpcBackpackApi.Configure(brain.gameObject, new NpcBackpackProfile(500, false, player =>
                brain != null && brain.IsAllied && brain.Character != null && !brain.Character.IsDead() &&
                (brain.LeaderPlayerId == 0L || brain.LeaderPlayerId == player.GetPlayerID())));
        }
    }

    [HarmonyPatch(typeof(PRIRONOR.SevenPowers.Orsted.OrstedBrain), "Start")]
    internal static class OrstedBackpackSpawnPatch
    {
        /// <summary>
        /// Configures each brain created after the patch was applied.
        /// </summary>
        private static void Postfix(PRIRONOR.SevenPowers.Orsted.OrstedBrain __instance)
        {
            SevenPowersBackpackIntegration.Configure(__instance);
        }
    }
}
