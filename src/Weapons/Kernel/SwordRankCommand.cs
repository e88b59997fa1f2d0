using System;
using Jotunn.Entities;
using Jotunn.Managers;
using PRIRONOR.Weapons.Persistence;
using PRIRONOR.Weapons.Progression;
using UnityEngine;

namespace PRIRONOR.Weapons.Kernel
{
    /// <summary>
    /// Dev/testing command — instantly grants a given rank to all three sword
    /// styles (Sword, Water, North) plus grants their trials.
    ///
    /// Usage:
    ///   mt_sword_rank &lt;rank&gt;   (0–7; 0=Apprentice, 1=Beginner, 2=Intermediate, 3=Advanced, 4=Saint, 5=King, 6=Emperor, 7=God)
    ///
    /// Note: XP is set to the minimum required for the requested rank so the
    /// mastery counter stays consistent with the granted rank.
    /// </summary>
    public sealed class SwordRankCommand : ConsoleCommand
    {
        public override string Name => "mt_sword_rank";

        public override string Help =>
            "mt_sword_rank <0-7> — Sets rank for all sword styles (0=Apprentice, "
            + "1=Beginner, 2=Intermediate, 3=Advanced, 4=Saint, 5=King, 6=Emperor, "
            + "7=God); also passes their trials";

        public override bool IsCheat => true;

        public override void Run(string[] args) => Execute(args);

        internal static void Execute(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("No local player active.");
                return;
            }

            // Exactly one argument in 0–7 is accepted; anything else prints usage and changes
            // nothing.
            if (args.Length != 1
                || !int.TryParse(args[0], out int r)
                || r < 0 || r > 7)
            {
                Console.instance.Print(
                    "Usage: mt_sword_rank <0-7>");
                return;
            }

            // XP = minimum required for this rank so the rank derived from XP matches.
            int neededXp = SwordMasteryRules.MinimumExperience(r);

            // XP and granted rank are written to the player's custom data for every style; the
            // granted entry marks the trials up to this rank as passed.
            var style = player.m_customData;

            // ── Grant mastery: set XP for all three styles ───────────────────
            style["PRIRONOR.Sword.XP.Sword"] = neededXp.ToString();
            style["PRIRONOR.Sword.XP.Water"] = neededXp.ToString();
            style["PRIRONOR.Sword.XP.North"] = neededXp.ToString();
            // The granted rank is stored separately from XP, so both must be written or the passed
            // trials and the XP-derived rank disagree.
            foreach (var eachStyle in new[]
            {
                SwordStyle.Sword,
                SwordStyle.Water,
                SwordStyle.North
            })
            {
                MasteryLadderData.WriteGranted(
                    style,
                    SwordProgressData.GrantedKey(eachStyle),
                    r);
            }

            // Clear then Bind rebuilds the progress view from the custom data just written;
            // without it the old ranks stay shown until the next bind. Skipped when no plugin
            // instance exists, and the data is still written.
            if (MTSwordPlugin.Current != null)
            {
                MTSwordPlugin.Current.Clear();
                MTSwordPlugin.Current.Bind(player);
            }

            Console.instance.Print(
                $"[MT.Sword] All sword styles set to Rank {r} ({neededXp} XP). "
                + $"All techniques and postures up to Rank {r} are now ready to equip and test!");
        }
    }

    /// <summary>
    /// Alias for mt_sword_rank.
    /// </summary>
    public sealed class SwordTestCommand : ConsoleCommand
    {
        public override string Name => "mt_sword_test";

        public override string Help =>
            "mt_sword_test <0-7> — Alias for mt_sword_rank";

        public override bool IsCheat => true;

        /// <summary>
        /// Shares Execute, so parsing, limits and messages are identical to mt_sword_rank.
        /// </summary>
        public override void Run(string[] args)
            => SwordRankCommand.Execute(args);
    }
}
