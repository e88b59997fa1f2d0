/*
 * Lets another module supply the guild's commerce and banner behaviour. One bridge and one banner
 * handler are held in static slots, and stands and banners call TryOpen and TryDispatch, which
 * forward to them. Registering again replaces the slot. Each returned handle clears its slot on
 * Dispose only while it is still current, so disposing an older handle leaves a newer registration
 * in place.
 */
using System;

namespace PRIRONOR.Guild.World
{
    public static class GuildCommerceApi
    {
        private static Registration _registration;
        private static BannerRegistration _bannerRegistration;

        /// <summary>
        /// Replaces any earlier bridge without disposing its handle.
        /// </summary>
        public static IDisposable Register(IGuildCommerceBridge bridge)
        {
            if (bridge == null)
            {
                throw new ArgumentNullException("bridge");
            }
            _registration = new Registration(bridge);
            return _registration;
        }

        public static IDisposable RegisterBannerHandler(Func<Player, GuildOutpostBanner, bool> handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }
            _bannerRegistration = new BannerRegistration(handler);
            return _bannerRegistration;
        }

        internal static bool TryOpen(Player player, GuildServiceStand stand, bool alternative)
        {
            // When RequireRegistration returns false the call reports true, so the caller treats
            // the interaction as handled; the banner, for one, then shows no fallback message.
            if (!GuildServiceAccess.RequireRegistration(player))
            {
                return true;
            }
            // False when no bridge is registered or the bridge declines.
            return _registration != null && _registration.Bridge.TryOpen(player, stand, alternative);
        }

        internal static bool TryDispatch(Player player, GuildOutpostBanner banner)
        {
            if (!GuildServiceAccess.RequireRegistration(player))
            {
                return true;
            }
            // A missing handler yields false, which lets the banner show its dispatch message.
            return _bannerRegistration != null && _bannerRegistration.Handler(player, banner);
        }

        private sealed class Registration : IDisposable
        {
            internal readonly IGuildCommerceBridge Bridge;

            internal Registration(IGuildCommerceBridge bridge)
            {
                Bridge = bridge;
            }

            public void Dispose()
            {
                if (ReferenceEquals(_registration, this))
                {
                    _registration = null;
                }
            }
        }

        private sealed class BannerRegistration : IDisposable
        {
            internal readonly Func<Player, GuildOutpostBanner, bool> Handler;

            internal BannerRegistration(Func<Player, GuildOutpostBanner, bool> handler)
            {
                Handler = handler;
            }

            public void Dispose()
            {
                if (ReferenceEquals(_bannerRegistration, this))
                {
                    _bannerRegistration = null;
                }
            }
        }
    }
}
