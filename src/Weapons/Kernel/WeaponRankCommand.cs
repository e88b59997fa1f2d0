/*
 * Console cheat that sets weapon mastery for one named kind, or for every kind with "all", to a
 * rank from 0 to 7. Each matching enum value gets the minimum experience for that rank and a
 * granted-rank entry in the local player's custom data. Afterwards MTSwordPlugin.Current, if
 * present, is cleared and bound again to the player.
 */
using System;
using Jotunn.Entities;
using PRIRONOR.Weapons.Persistence;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    public sealed class WeaponRankCommand : ConsoleCommand
    {
        public override string Name => "mt_weapon_rank";
        public override string Help => "mt_weapon_rank <bow|fist|spear|club|axe|knife|polearm|all> <rank> - Ranks 0-7 (God); also passes their trials";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No local player active.");
                return;
            }

            // Exactly two arguments are needed, and the second must parse to 0–7, so "axe" alone
            // or "axe 8" prints the usage text.
            if (args.Length != 2 || !int.TryParse(args[1], out var rank) || rank < 0 || rank > 7)
            {
                Console.instance.Print("Usage: " + Help);
                return;
            }

            // Lower-casing makes "AXE" match the alias "axe".
            var kind = args[0].ToLowerInvariant();
            var changed = 0;
            foreach (WeaponMasteryKind existing in Enum.GetValues(typeof(WeaponMasteryKind)))
            {
                if (kind != "all" && kind != Alias(existing))
                    continue;
                // Skip kinds whose rank ceiling is below the requested rank.
                if (rank > WeaponMasteryRules.MaximumRankFor(existing))
                    continue;

                WeaponMasteryData.Write(
                    player.m_customData,
                    existing,
                    WeaponMasteryRules.MinimumExperience(existing, rank));
                MasteryLadderData.WriteGranted(
                    player.m_customData,
                    WeaponMasteryData.GrantedKey(existing),
                    rank);
                changed++;
            }

            // Changed also stays zero when every matching kind's ceiling is below the rank, so
            // that case prints this same message.
            if (changed == 0)
            {
                Console.instance.Print("Unknown weapon. Usage: " + Help);
                return;
            }

            if (MTSwordPlugin.Current != null)
            {
                MTSwordPlugin.Current.Clear();
                MTSwordPlugin.Current.Bind(player);
            }

            Console.instance.Print("[MT.Sword] " + kind + " mastery set to rank " + rank + ".");
        }

        /// <summary>
        /// Any kind not listed in the switch falls through to "polearm", so "polearm" selects all
        /// of those kinds.
        /// </summary>
        private static string Alias(WeaponMasteryKind kind) => kind switch
        {
            WeaponMasteryKind.Bows => "bow",
            WeaponMasteryKind.Fists => "fist",
            WeaponMasteryKind.Spears => "spear",
            WeaponMasteryKind.Clubs => "club",
            WeaponMasteryKind.Axes => "axe",
            WeaponMasteryKind.Knives => "knife",
            _ => "polearm"
        };
    }
}
