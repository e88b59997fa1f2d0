/*
 * Connects Powers merchants to the trade module. Each loaded or later-added merchant gets a trade
 * profile chosen by its Kind, and this object registers as the commerce bridge whose TryOpen
 * starts trading. Enable and Disable are meant to be paired, because Disable unsubscribes and
 * disposes the registration.
 */
using System;
using PRIRONOR.Trade.Public;
using PRIRONOR.SevenPowers.Public;

namespace PRIRONOR.SevenPowers.Trade
{
    internal sealed class PowersTradeIntegration : IPowersCommerceBridge
    {
        private IDisposable _registration;

        internal void Enable()
        {
            // Subscribe first so a merchant added meanwhile cannot be missed; the snapshot covers the rest.
            PowersMerchantIdentity.Added += Configure;
            var existing = PowersMerchantIdentity.LoadedMerchants;
            for (int index = 0; index < existing.Count; index++) Configure(existing[index]);
            _registration = PowersCommerceApi.Register(this);
        }

        internal void Disable()
        {
            PowersMerchantIdentity.Added -= Configure;
            _registration?.Dispose(); _registration = null;
        }

        /// <summary>
        /// Null merchants are ignored. The profile depends only on the merchant's Kind.
        /// </summary>
        private static void Configure(PowersMerchantIdentity merchant)
        {
            if (merchant != null) TradeApi.ConfigureMerchant(merchant.gameObject,
                PowersMerchantProfiles.For(merchant.Kind));
        }
        /// <summary>
        /// Opens trade only when the merchant exists and CanTrade allows this player; otherwise, or
        /// if TradeApi declines, the result is false.
        /// </summary>
        public bool TryOpen(Player player, PowersMerchantIdentity merchant) => merchant != null &&
            merchant.CanTrade(player) && TradeApi.OpenMerchant(merchant.gameObject, player);
    }
}
