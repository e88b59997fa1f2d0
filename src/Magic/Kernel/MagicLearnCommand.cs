/*
 * Console cheat that first requires a local player that owns itself and a loaded plugin instance.
 * It then passes its single argument to MagicLearnCommandRules.Learn, which writes into the
 * player's custom data. Learn returns a learned count and a master flag, and when the flag is set
 * the command also raises the plugin rank before it prints a localized result with the count.
 */
using Jotunn.Entities;
using PRIRONOR.Foundation.Public.Actions;
using PRIRONOR.Magic.Definitions;
using PRIRONOR.Magic.Localization;

namespace PRIRONOR.Magic.Kernel
{
    /// <summary>
    /// Cheat console command for balance testing: teaches spells into the local player's
    /// journal. "master" additionally sets every school to the top rank.
    /// </summary>
    public sealed class MagicLearnCommand : ConsoleCommand
    {
        public override string Name { get { return "mt_learn"; } }
        public override string Help { get { return "[cheat] mt_learn <all|master|spell_id|school> — all learns spells; master also sets all schools to God."; } }
        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.IsOwner() || MTMagicPlugin.Current == null)
            {
                Console.instance?.Print(Tr.Get("command_learn_no_player"));
                return;
            }

            // Exactly one argument is accepted, so both "mt_learn" and "mt_learn a b" print the
            // usage text.
            if (args == null || args.Length != 1)
            {
                Console.instance?.Print(Tr.Get("command_learn_usage"));
                return;
            }

            bool master;
            // A negative count means the argument was not recognized, and master is only acted on
            // after that check has passed.
            int learned = MagicLearnCommandRules.Learn(player.m_customData, args[0], out master);
            if (learned < 0)
            {
                Console.instance?.Print(Tr.Get("command_learn_usage"));
                return;
            }

            if (master)
            {
                // The rank is set only after a successful Learn, so an invalid argument never
                // changes any rank.
                MTMagicPlugin.Current.SetRank(6);
            }

            Console.instance?.Print(Tr.Format(master ? "command_learn_master" : "command_learn_done", learned));
        }
    }
}
