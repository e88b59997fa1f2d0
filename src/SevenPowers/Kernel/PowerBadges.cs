/*
 * Supplies nameplate badge sprites for the seven seats. Enable builds, for each seat, an icon name
 * and the global key that holds its claim, then hands Of to the nameplate registry. Each call to
 * Of first refreshes a cache through ReadClaims and then picks a sprite from it. Keys, Values and
 * Holders are parallel arrays indexed by rank minus one. Until Enable has run, and again after
 * Disable, _icons is null and Of returns no sprite. Disable also clears the cache, so a later
 * Enable starts clean.
 */
using PRIRONOR.Foundation.Public.Icons;
using PRIRONOR.Foundation.Public.Npc;
using PRIRONOR.SevenPowers.Ranking;
using UnityEngine;

namespace PRIRONOR.SevenPowers.Kernel
{
    internal static class PowerBadges
    {
        /// <summary>
        /// Keys[i] is the global key name for seat i+1.
        /// </summary>
        private static readonly string[] Keys = new string[7];
        /// <summary>
        /// Values[i] is the raw key value from the last read. It is compared on each read to detect
        /// a change.
        /// </summary>
        private static readonly string[] Values = new string[7];
        /// <summary>
        /// Holders[i] is the parsed claimant name, or null when the seat is unclaimed or its value
        /// does not parse.
        /// </summary>
        private static readonly string[] Holders = new string[7];
        private static BadgeIconSet _icons;
        private static System.IDisposable _lease;
        private static ZoneSystem _world;
        /// <summary>
        /// -1 never equals Time.frameCount, so the first ReadClaims always reads the keys.
        /// </summary>
        private static int _readFrame = -1;

        internal static void Enable()
        {
            // A lease that is still held means Enable already ran, so a second call does nothing.
            // A headless process skips registration entirely.
            if (_lease != null || Jotunn.Managers.GUIManager.IsHeadless())
            {
                return;
            }

            IconService.RegisterAssembly(typeof(PowerBadges).Assembly);
            var names = new string[7];
            for (int i = 0; i < names.Length; i++)
            {
                // Index i maps to rank i+1, so icon 0 and key 0 both belong to seat 1.
                names[i] = "insignia_potencia_" + (i + 1) + "_dark";
                Keys[i] = PowerRankingRules.SeatKey(i + 1);
            }
            _icons = new BadgeIconSet(names);
            // The returned lease is kept so that Disable can undo the registration by disposing
            // it.
            _lease = NameplateRegistry.Register(Of, null, 30, null);
        }

        // Players show the badge of a seat they have claimed; a guardian shows its rank's badge
        // only while that seat is unclaimed.
        internal static Sprite Of(Character actor)
        {
            ReadClaims();
            if (actor is Player player)
            {
                for (int rank = 1; rank <= 7; rank++)
                {
                    // The null check stops an unclaimed seat from matching a player whose name is
                    // also null.
                    if (Holders[rank - 1] != null && Holders[rank - 1] == player.GetPlayerName())
                    {
                        // _icons is null after Disable, and then this yields no badge.
                        return _icons?.At(rank - 1);
                    }
                }
                return null;
            }

            int owned = 0;
            if (actor != null)
            {
                Public.IPowerSeat guardian = actor.GetComponent<Public.IPowerSeat>();
                if (guardian != null)
                {
                    owned = guardian.Rank;
                }
                else if (actor.GetComponent<Orsted.OrstedBrain>() != null)
                {
                    // An actor with OrstedBrain but no IPowerSeat is treated as seat 2.
                    owned = 2;
                }
            }
            // For example, a rank 4 guardian shows icon 3 only while Holders[3] is null. Once a
            // player claims seat 4, the guardian shows nothing and the player shows the badge.
            return owned == 0 || Holders[owned - 1] != null ? null : _icons?.At(owned - 1);
        }

        // The seat claims are read from the global keys at most once per frame, and again
        // whenever the world changes.
        private static void ReadClaims()
        {
            ZoneSystem zone = ZoneSystem.instance;
            if (_readFrame == Time.frameCount && ReferenceEquals(zone, _world))
            {
                return;
            }
            // A new or missing ZoneSystem counts as a change. Every holder is then reparsed, even
            // where the raw values equal those of the previous world.
            bool changed = !ReferenceEquals(zone, _world);
            _world = zone;
            _readFrame = Time.frameCount;
            for (int i = 0; i < Keys.Length; i++)
            {
                string value = null;
                // With no zone system every value becomes null, which clears all holders.
                if (zone != null)
                {
                    zone.GetGlobalKey(Keys[i], out value);
                }
                if (changed || Values[i] != value)
                {
                    Values[i] = value;
                    // A claim is parsed only when its raw value changed. Later frames with the
                    // same string cost only a comparison.
                    Holders[i] = PowerRankingRules.TryParseClaim(value, out string holder, out _)
                        ? holder : null;
                }
            }
        }

        internal static void Disable()
        {
            _lease?.Dispose();
            _lease = null;
            _icons?.Dispose();
            _icons = null;
            _world = null;
            _readFrame = -1;
            // With _world set to null and the arrays cleared, the next read treats every seat as
            // changed.
            System.Array.Clear(Values, 0, Values.Length);
            System.Array.Clear(Holders, 0, Holders.Length);
        }
    }
}
