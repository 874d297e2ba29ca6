// Stand-in for Jotunn (Managers): CommandManager, which hands a mod's console commands to the game's Terminal.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>
    /// Creates the game console command at once, dropping repeated names; Jotunn waits for terminal
    /// init.
    /// </summary>
    public class CommandManager
    {
        private static CommandManager _instance;

        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (_commands.Any(c => c.Name == cmd.Name))
            {
                System.Console.WriteLine("[Warning:Jotunn] Console command " + cmd.Name + " is already registered.");
                return;
            }
            _commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                isCheat: cmd.IsCheat, isNetwork: cmd.IsNetwork, onlyServer: cmd.OnlyServer,
                optionsFetcher: cmd.CommandOptionList);
        }
    }
}
