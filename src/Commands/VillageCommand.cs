/*
 * Defines a Jotunn console command's identity: the keyword typed in the console, the usage text
 * listing its subcommands, and a cheat flag.
 */
using Jotunn.Entities;

namespace MELVINEX.Village.Commands
{
    internal partial class VillageCommand : ConsoleCommand
    {
        /// <summary>
        /// Arguments after this keyword pick one of the subcommands listed in Help.
        /// </summary>
        public override string Name => "melvinex_village";

        public override string Help =>
            "info | here | beds | hover | panel | goto <name or number> | rename <name> | " +
            "color <main> [second] | mark | villagers | arrive | heal [name] | injure <name> | remove <name> | clear | pins | " +
            "debug | keepalive [score <village> <n|clear>] | work | serverstat | time | meals | hungry <name> | prefabs <text> | prefabs <text> | " +
            "lumber [report | away <hours> | rate <name> <prefab> <perHour>|clear | limits]";

        /// <summary>
        /// Returning true flags the command to Jotunn as a cheat.
        /// </summary>
        public override bool IsCheat => true;

        private const int StarveMealValue = 35;
    }
}
