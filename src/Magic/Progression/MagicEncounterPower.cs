using System;
using PRIRONOR.Foundation.Kernel;
using PRIRONOR.Foundation.Public.Progression;
using PRIRONOR.Magic.Definitions;

namespace PRIRONOR.Magic.Progression
{
    /// <summary>
    /// Publishes a player's best magic rank as neutral 0-100 encounter power
    /// and as a rank on the shared combat ladder.
    /// </summary>
    internal static class MagicEncounterPower
    {
        internal static float Read(Player player)
        {
            if (player == null) return 0f;
            // Scales rank 0..7 to 0..100: rank 7 gives 100, rank 3 about 42.9. Higher ranks would
            // exceed 100.
            return MagicProgressionRuntime.GetBestRank(player) * 100f /
                7f;
        }

        /// <summary>
        /// The best magic rank, clamped to the shared combat ladder.
        /// </summary>
        internal static int LadderRank(Player player)
        {
            return player == null ? 0 : Convert.ToInt32(CombatLadder.Clamp(MagicProgressionRuntime.GetBestRank(player)));
        }

        internal static IDisposable Register()
        {
            // One lease owns both registrations so a single Dispose removes both.
            return new Lease(PlayerCombatProgression.Register(Read), CombatLadder.Register(LadderRank));
        }

        private sealed class Lease : IDisposable
        {
            private IDisposable _power;
            private IDisposable _ladder;
            internal Lease(IDisposable power, IDisposable ladder) { _power = power; _ladder = ladder; }
            public void Dispose()
            {
                // Fields are nulled after disposing, so repeated Dispose calls do nothing.
                _power?.Dispose(); _power = null;
                _ladder?.Dispose(); _ladder = null;
            }
        }
    }
}
