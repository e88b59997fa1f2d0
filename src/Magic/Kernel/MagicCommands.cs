/*
 * Four console commands built on Jotunn's ConsoleCommand. Three are marked as cheats: they set
 * every school rank, set mana, or force-start a spell through the running plugin's cast
 * controller. The fourth sets the barrier look through the visual settings. Each checks its
 * argument count, prints a usage line when the arguments do not fit, and reports its outcome to
 * the console.
 */
using System;
using Jotunn.Entities;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Execution.SupportParity;
using PRIRONOR.Magic.Execution.Vfx;

namespace PRIRONOR.Magic.Kernel
{
    /// <summary>
    /// Sets the player magic rank for testing (e.g., mt_magic_rank 6).
    /// </summary>
    public sealed class MagicRankCommand : ConsoleCommand
    {
        public override string Name => "mt_magic_rank";

        public override string Help => "mt_magic_rank <0-6> — Sets player magic rank (0=Beginner, 1=Intermediate, 2=Advanced, 3=Saint, 4=King, 5=Emperor, 6=God)";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // Ranks are limited to 0 to 6, the values the help text names. The cast to MagicRank
            // in the confirmation prints that rank's enum name.
            if (args.Length != 1 || !int.TryParse(args[0], out int rank) || rank < 0 || rank > 6)
            {
                Console.instance?.Print("Usage: mt_magic_rank <0-6>");
                return;
            }

            MTMagicPlugin plugin = MTMagicPlugin.Current;
            if (plugin != null)
            {
                // With no running plugin the command does nothing and prints nothing.
                plugin.SetRank(rank);
                Console.instance?.Print($"[PRIRONOR.Magic] All school ranks set to {rank} ({(MagicRank)rank}) for testing.");
            }
        }
    }

    /// <summary>
    /// Sets current mana to a specific value (e.g., mt_magic_mana 150).
    /// </summary>
    public sealed class MagicManaCommand : ConsoleCommand
    {
        public override string Name => "mt_magic_mana";

        public override string Help => "mt_magic_mana <amount> — Sets current mana amount";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            // float.TryParse uses the current culture, so the decimal separator follows the system
            // locale.
            if (args.Length != 1 || !float.TryParse(args[0], out float amount))
            {
                Console.instance?.Print("Usage: mt_magic_mana <amount>");
                return;
            }

            MTMagicPlugin plugin = MTMagicPlugin.Current;
            if (plugin?.CastCtrl?.Mana != null)
            {
                // The maximum is raised to the amount but never set below the base maximum. For
                // example, with a base of 100, an amount of 150 sets the maximum to 150 and 40
                // leaves it at 100; Restore then receives the amount.
                plugin.CastCtrl.Mana.SetMaxMana(Math.Max(plugin.CastCtrl.Mana.BaseMaximumMana, amount), false);
                plugin.CastCtrl.Mana.Restore(amount);
                Console.instance?.Print($"[PRIRONOR.Magic] Mana set to {plugin.CastCtrl.Mana.CurrentMana:0}/{plugin.CastCtrl.Mana.MaxMana:0}");
            }
        }
    }

    /// <summary>
    /// Manually triggers a magic spell cast by ID (e.g., mt_magic_cast bola_fuego).
    /// </summary>
    public sealed class MagicCastCommand : ConsoleCommand
    {
        public override string Name => "mt_magic_cast";

        public override string Help => "mt_magic_cast <spell_id> — Force casts a spell by ID";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            if (args.Length != 1)
            {
                Console.instance?.Print("Usage: mt_magic_cast <spell_id> (e.g. bola_fuego, relampago, curar)");
                return;
            }

            string spellId = args[0];
            MTMagicPlugin plugin = MTMagicPlugin.Current;
            Player player = Player.m_localPlayer;

            if (plugin == null || player == null)
            {
                Console.instance?.Print("No local player active.");
                return;
            }

            // The spell is started with rank 6 for both schools and marked as known, bypassing
            // learning. It always goes through the instant-start path, whatever its cast mode.
            if (plugin.CastCtrl.TryStartCast(player, spellId, 6, 6, true, out string failure))
            {
                Console.instance?.Print($"[PRIRONOR.Magic] Casting {spellId} successfully.");
            }
            else
            {
                Console.instance?.Print($"[PRIRONOR.Magic] Failed to cast {spellId}: {failure}");
            }
        }
    }

    /// <summary>
    /// Barrier look override — same settings row as the in-game panel writes.
    /// </summary>
    public sealed class MagicBarrierLookCommand : ConsoleCommand
    {
        public override string Name => "mt_barrier_look";

        public override string Help => "mt_barrier_look <vanilla|hexagons|sphere> — look of personal barriers (same as Settings > Visual)";

        public override void Run(string[] args)
        {
            // The look name is matched without regard to case.
            if (args.Length != 1 || !Enum.TryParse(args[0], true, out BarrierLook look))
            {
                Console.instance?.Print("Usage: mt_barrier_look <vanilla|hexagons|sphere>");
                return;
            }

            // Unlike the other three commands, this one does not mark itself as a cheat.
            MagicVfxSettings.SetBarrierLook(look);
            Console.instance?.Print("[PRIRONOR.Magic] Barrier look: " + look + ". Cast a barrier to see it.");
        }
    }
}
