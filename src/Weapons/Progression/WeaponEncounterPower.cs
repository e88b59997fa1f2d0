/*
 * Reports a player's combat power in two forms: as a percentage of the maximum rank and as a
 * zero-based ladder rank. Both come from the best rank across the three sword styles and the seven
 * weapon mastery kinds. Register gives both readers to the progression and ladder registries and
 * returns one handle that removes both. Both values read only the current plugin session, so any
 * other player scores zero.
 */
using System;
using Jotunn.Managers;
using PRIRONOR.Foundation.Public.Progression;
using PRIRONOR.Weapons.Kernel;

namespace PRIRONOR.Weapons.Progression
{
    internal static class WeaponEncounterPower
    {
        private static readonly SwordStyle[] Styles =
        {
            SwordStyle.Sword,
            SwordStyle.Water,
            SwordStyle.North
        };

        private static readonly WeaponMasteryKind[] Kinds =
        {
            WeaponMasteryKind.Spears,
            WeaponMasteryKind.Clubs,
            WeaponMasteryKind.Axes,
            WeaponMasteryKind.Knives,
            WeaponMasteryKind.Polearms,
            WeaponMasteryKind.Bows,
            WeaponMasteryKind.Fists
        };

        internal static float Read(Player player)
        {
            // Example: a best rank of 3 gives 3 * 100 / 7, about 42.86; rank 7 gives 100.
            return HighestRank(player) * 100f / WeaponMasteryRules.MaximumRank;
        }

        internal static int LadderRank(Player player)
        {
            // Rank 1 maps to ladder step 0; a player with no rank passes -1, and Clamp decides
            // what that becomes.
            return CombatLadder.Clamp(HighestRank(player) - 1);
        }

        internal static IDisposable Register()
        {
            // Disposing the returned lease undoes both registrations together.
            return new Lease(PlayerCombatProgression.Register(Read), CombatLadder.Register(LadderRank));
        }

        internal static int HighestRank(Player player)
        {
            if (player == null) return 0;
            SwordPlayerSession session = MTSwordPlugin.Current?.Session;
            // Remote or stale players get 0 instead of the local session's ranks.
            if (session == null || session.Player != player) return 0;
            int highest = 0;
            for (int i = 0; i < Styles.Length; i++)
            {
                int rank = session.Progress.RankFor(Styles[i]);
                if (rank > highest) highest = rank;
            }

            for (int i = 0; i < Kinds.Length; i++)
            {
                int rank = session.WeaponMastery.Rank(Kinds[i]);
                if (rank > highest) highest = rank;
            }

            return highest;
        }

        private sealed class Lease : IDisposable
        {
            private IDisposable _power;
            private IDisposable _ladder;

            internal Lease(IDisposable power, IDisposable ladder)
            {
                _power = power;
                _ladder = ladder;
            }

            public void Dispose()
            {
                // Each field is cleared after disposal, so a repeated Dispose does nothing more.
                _power?.Dispose();
                _power = null;
                _ladder?.Dispose();
                _ladder = null;
            }
        }
    }
}
