/*
 * Drives the admin console command melvinex_village as typed text through Play.Do, which runs each
 * line in turn and returns what the game printed, so every check is a substring of that output or
 * a read of the village afterwards. Each test builds its own village with Play.Village at a
 * different x, 200 m apart, well past the 40 m radius that here reports. Several steps add a wait
 * so the game clock runs before the next command or the next read of the roster.
 */
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Villagers;
using Xunit;

namespace MELVINEX.Village.Tests
{
    /// <summary>The admin console command, typed as a player types it, one test per group of subcommands that reach different parts.</summary>
    public class CommandTests
    {
        [Fact]
        public void InfoHereAndBedsDescribeTheVillage()
        {
            var b = Play.Village(1000f, 0f);
            // info gives the banner position to one decimal place, so Play.Village(1000f, 0f)
            // shows as (1000.0, 0.0, 0.0).
            Assert.Contains(b.VillageName + " at (1000.0, 0.0, 0.0)", Play.Do("melvinex_village info"));
            Assert.Contains(b.VillageName + ", level 1, radius 40 m", Play.Do("melvinex_village here"));
            // beds is asked only after 25 s of game time; the expected line names a spot 10 m east
            // of the banner that is ready for a villager.
            Play.Do("wait 25");
            Assert.Contains("10 m E: ready for a villager", Play.Do("melvinex_village beds"));
        }

        [Fact]
        public void AdminWordsReachTheVillageRoster()
        {
            var b = Play.Village(1200f, 0f);
            Play.Do("wait 25");
            // After the wait, arrive brings in one villager, so the roster holds exactly one
            // entry, which Single() requires; that name drives the later subcommands.
            Assert.Contains("[admin] " + b.VillageName + ": arrive  -> ", Play.Do("melvinex_village arrive"));
            string name = VillageHome.Load(b).Single().Name;

            // An unknown name and a missing name give different replies: no such villager, or the
            // usage line.
            Assert.Contains("-> no such villager", Play.Do("melvinex_village injure Nobody"));
            Assert.Contains("Usage. melvinex_village injure <name>", Play.Do("melvinex_village injure"));
            // Each change gets wait 3 before the roster is reloaded, so the state is read after
            // the command took effect; after remove the check asks only that no entry is alive.
            Play.Do("melvinex_village injure " + name, "wait 3");
            Assert.Equal(VillagerState.Injured, VillageHome.Load(b).Single().State);
            Play.Do("melvinex_village heal " + name, "wait 3");
            Assert.NotEqual(VillagerState.Injured, VillageHome.Load(b).Single().State);
            Play.Do("melvinex_village remove " + name, "wait 3");
            Assert.DoesNotContain(VillageHome.Load(b), v => v.IsAlive);
        }

        [Fact]
        public void RenameAndColorChangeTheBanner()
        {
            var b = Play.Village(1400f, 0f);
            // The name changes on the banner at once, but info is read after wait 10, and the
            // colours typed in lower case show capitalised as Red/Blue.
            Play.Do("melvinex_village rename Oakridge", "melvinex_village color red blue");
            Assert.Equal("Oakridge", b.VillageName);
            Assert.Contains("Oakridge at (1400.0, 0.0, 0.0) (Red/Blue", Play.Do("wait 10", "melvinex_village info"));
            Assert.Contains("Usage. melvinex_village rename <name>", Play.Do("melvinex_village rename"));
        }

        [Fact]
        public void LumberReportsAndCatchesUp()
        {
            // A new village has no forest zones and no lumberjacks, yet catching up still reports
            // the 5 hours asked for 0 lumberjacks.
            Play.Village(1600f, 0f);
            string report = Play.Do("melvinex_village lumber");
            Assert.Contains("Forest zones 0", report);
            Assert.Contains("No lumberjacks in this village.", report);
            Assert.Contains("Caught up on 5 game hours for 0 lumberjack(s).", Play.Do("melvinex_village lumber away 5"));
            Assert.Contains("Usage. melvinex_village lumber away <game hours>", Play.Do("melvinex_village lumber away"));
        }

        [Fact]
        public void KeepAliveAndServerStatReport()
        {
            Play.Village(1800f, 0f);
            Assert.Contains("Keep-alive is idle (the server has its own player).", Play.Do("melvinex_village keepalive"));
            Assert.Contains("Server FPS", Play.Do("melvinex_village serverstat"));
            // An unknown subcommand answers with the list of subcommands, which begins info | here
            // | beds.
            Assert.Contains("info | here | beds", Play.Do("melvinex_village nonsense"));
        }

        [Fact]
        public void ClearNestsRemovesTheNestsInTheVillage()
        {
            var b = Play.Village(2000f, 0f);
            // One nest is spawned and clearnests removes it; a second clearnests after wait 3
            // finds none.
            Play.Do("spawn Spawner_GreydwarfNest");
            Assert.Contains("Removed 1 nest(s) from " + b.VillageName + ".", Play.Do("melvinex_village clearnests"));
            Assert.Contains("Removed 0 nest(s)", Play.Do("wait 3", "melvinex_village clearnests"));
        }
    }
}
