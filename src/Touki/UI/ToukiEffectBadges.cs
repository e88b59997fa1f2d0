/*
 * Registers five actor effect definitions under "touki" with ActorEffectRegistry and keeps the
 * returned lease. Enable releases any earlier lease first, so calling it again does not register
 * twice. Disable disposes the lease and clears it.
 */
using System;
using PRIRONOR.Foundation.Public.Presentation;

namespace PRIRONOR.Touki.UI
{
    internal static class ToukiEffectBadges
    {
        /// <summary>
        /// Holds the lease returned by Register; it is null while disabled.
        /// </summary>
        private static IDisposable _lease;

        internal static void Enable()
        {
            Disable();
            // The first three definitions pass a list of status names and no key string. The two
            // mantle entries pass no list and a key string instead, one literal and one taken from
            // ToukiState.
            _lease = ActorEffectRegistry.Register("touki", new[]
            {
                new ActorEffectDefinition(
                    "overwhelmed",
                    "effect_overwhelmed",
                    99,
                    new[] { "MT_Sobrecogido" },
                    null,
                    false),
                new ActorEffectDefinition(
                    "sleepless",
                    "effect_fatigue",
                    35,
                    new[] { "MT_Trasnochado" },
                    null,
                    false),
                new ActorEffectDefinition(
                    "passive",
                    "effect_vigor",
                    30,
                    new[] { "MT_ToukiPasivo" },
                    null,
                    false),
                new ActorEffectDefinition(
                    "mantle",
                    "effect_touki",
                    55,
                    null,
                    "mt_toki_a",
                    false),
                new ActorEffectDefinition(
                    "player_mantle",
                    "effect_touki",
                    55,
                    null,
                    Resources.ToukiState.MantleBadgeKey,
                    false),
            });
        }

        internal static void Disable()
        {
            _lease?.Dispose();
            _lease = null;
        }
    }
}
