// Stand-in for Jotunn's CommandManager: adds the mods' ConsoleCommands to the game's console (Terminal.commands); a cheat one needs devcommands.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) return;
            if (_commands.Exists(c => c.Name == cmd.Name)) { Logger.LogWarning("Console command " + cmd.Name + " was already added."); return; }
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()), cmd.IsCheat);
        }
    }
}
