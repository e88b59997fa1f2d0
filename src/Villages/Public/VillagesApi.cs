using System;
using PRIRONOR.Villages.World;

namespace PRIRONOR.Villages.Public
{
    /// <summary>
    /// The public surface of the villages module: a trade module registers its bridge here.
    /// </summary>
    public static class VillagesApi
    {
        private static Registration _registration;

        internal static IVillageTradeBridge Trade
        {
            // Null when nothing is registered or the last registration was disposed.
            get { return _registration == null ? null : _registration.Bridge; }
        }

        /// <summary>
        /// Registers the trade bridge. Disposing clears it only when it is still the
        /// latest registration, so a late dispose from a replaced bridge can never
        /// remove the newer one. Hearths already loaded configure their trade again.
        /// </summary>
        public static IDisposable RegisterTrade(IVillageTradeBridge bridge)
        {
            if (bridge == null)
            {
                throw new ArgumentNullException("bridge");
            }
            var registration = new Registration(bridge);
            // A new registration always replaces the previous one, and the older handle then
            // becomes a no-op on dispose.
            _registration = registration;
            // Hearths loaded before the bridge was registered would otherwise keep their old trade
            // setup.
            for (var i = 0; i < VillageHearth.Loaded.Count; i += 1)
            {
                VillageHearth.Loaded[i].ConfigureTrade();
            }
            return registration;
        }

        private sealed class Registration : IDisposable
        {
            internal readonly IVillageTradeBridge Bridge;

            internal Registration(IVillageTradeBridge bridge)
            {
                Bridge = bridge;
            }

            public void Dispose()
            {
                // Reference check so only the current registration can clear the field.
                if (ReferenceEquals(_registration, this))
                {
                    _registration = null;
                }
            }
        }
    }
}
