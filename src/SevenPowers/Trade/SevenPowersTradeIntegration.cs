/*
 * Turns allied Orsted NPCs into traders and offers the trade through the Orsted commerce API and
 * the conversation menu. OnEnable registers both, patches OrstedBrain.Start and configures brains
 * already in the scene; OnDisable disposes the registrations and unpatches. Open and the profile's
 * predicate both re-check the alliance when used.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Kernel;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Orsted;
using PRIRONOR.SevenPowers.Public;
using PRIRONOR.Trade.Public;
using PRIRONOR.Trade.Valuation;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Trade
{
    [BepInPlugin(Guid, "MT Seven Powers Trade", Version)]
    [BepInDependency("elriren.mt.sevenpowers", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("elriren.mt.trade", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class SevenPowersTradeIntegration : BaseUnityPlugin, IConversationProvider
    {
        public const string Guid = "elriren.mt.sevenpowers.trade";
        public const string Version = "0.1.1";
        /// <summary>
        /// The same five offers as the collector profile in PowersMerchantProfiles, kept as a
        /// separate array for Configure.
        /// </summary>
        private static readonly MerchantOffer[] Offers =
        {
            new MerchantOffer("Amber", 10), new MerchantOffer("AmberPearl", 6), new MerchantOffer("Ruby", 4),
            new MerchantOffer("SilverNecklace", 3, "defeated_gdking"), new MerchantOffer("Thunderstone", 1, "defeated_gdking")
        };

        private readonly PowersTradeIntegration _merchants = new PowersTradeIntegration();
        private System.IDisposable _commerce;
        private System.IDisposable _conversation;
        private Harmony _harmony;

        private void OnEnable()
        {
            _merchants.Enable();
            _commerce = OrstedCommerceApi.Register(Open, () => TradeLabel);
            // Conversation registration is optional; without the foundation conversation service
            // the trade is reached only through the commerce registration.
            if (MTFoundationPlugin.TryGetConversation(out var conversation)) _conversation = conversation.Register(this, 20);
            _harmony = new Harmony(Guid);
            ModulePatches.Apply(_harmony, typeof(SevenPowersTradeIntegration).Assembly, "MT.SevenPowers.Trade");
            // Brains whose Start ran before the patch was applied miss the postfix, so they are
            // configured here.
            foreach (var brain in Object.FindObjectsByType<OrstedBrain>(FindObjectsSortMode.None)) Configure(brain);
        }

        private void OnDisable()
        {
            _merchants.Disable();
            _commerce?.Dispose();
            _commerce = null;
            _conversation?.Dispose();
            _conversation = null;
            _harmony?.UnpatchSelf();
            _harmony = null;
        }

        internal static void Configure(OrstedBrain brain)
        {
            if (brain == null) return;
            // The last argument re-checks the captured brain at use time, returning false once it
            // is destroyed, no longer allied, has no Character or is dead.
            TradeApi.ConfigureMerchant(brain.gameObject, new MerchantProfile("potencias_coleccionista", 3000, Offers,
                item => TradeItemValue.CategoryOf(item) == TradeItemCategory.Trophy || TradeItemValue.CategoryOf(item) == TradeItemCategory.Valuable,
                (owner, player) => brain != null && brain.IsAllied && brain.Character != null && !brain.Character.IsDead()));
        }

        private static bool Open(GameObject npc, Player player)
        {
            var brain = npc != null ? npc.GetComponent<OrstedBrain>() : null;
            // Only the local player may open the trade, and only while the brain is allied;
            // TradeApi.OpenMerchant runs last, after every check passes.
            return brain != null && brain.IsAllied && player != null && player == Player.m_localPlayer && TradeApi.OpenMerchant(npc, player);
        }

        public void Collect(Character npc, Player player, List<ConversationOption> options)
        {
            var brain = npc != null ? npc.GetComponent<OrstedBrain>() : null;
            // && binds tighter than ||, so the option is also skipped when the NPC carries
            // PowersMerchantIdentity and PowersCommerceApi is available, leaving it to that
            // system.
            if (brain == null || !brain.IsAllied || npc.GetComponent<PowersMerchantIdentity>() != null && PowersCommerceApi.IsAvailable) return;
            // Choose returns null when the trade opened and the label otherwise.
            options.Add(new ConversationOption { Title = TradeLabel, Order = 20, Choose = p => Open(brain.gameObject, p) ? null : TradeLabel });
        }
        public string Greeting(Character npc, Player player) => null;
        /// <summary>
        /// Falls back to "Trade" when no Localization instance exists or Localize returns null.
        /// </summary>
        private static string TradeLabel => global::Localization.instance?.Localize("$mtsevenpowers_trade_action") ?? "Trade";
    }

    [HarmonyPatch(typeof(OrstedBrain), "Start")]
    internal static class OrstedMerchantSpawnPatch
    {
        private static void Postfix(OrstedBrain __instance) => SevenPowersTradeIntegration.Configure(__instance);
    }
}
