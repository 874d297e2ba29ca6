using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using HarmonyLib;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;

namespace MELVINEX.Village.Tests
{
    /// <summary>
    /// The dedicated server, the catch-up and the upkeep. The dedicated server has no local player, so it is the
    /// example run as its own process (--server, lines on standard input); the rest is played in the shared game,
    /// villages in the band z 12000..13900.
    /// </summary>
    public class ServerTests
    {
        /// <summary>The example started as a dedicated server with these settings in its settings file; what it printed.</summary>
        private static string Server(string settings, params string[] lines)
        {
            string root = Path.Combine(Path.GetTempPath(), "hv-server-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(root, "hearth-and-village", "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, VillagePlugin.ModGuid + ".cfg"), settings);
            return Play.Run(root, new[] { "--server" }, lines);
        }

        [Fact]
        public void DedicatedServerRunsTheVillagesNoPlayerIsNearOneAtATimeAndLeavesOneTooHeavyForIt()
        {
            // A new banner draws its name from 30 by a random id, so two of the three may share one (1 run in 10); the
            // villages are told apart by name below, so such a world is played again (a new process, new ids).
            string shown = null;
            for (int attempt = 0; attempt < 5 && (shown == null || Regex.IsMatch(Status(shown), @"^  (\S+)\. [\s\S]*^  \1\. ", RegexOptions.Multiline)); attempt++)
                shown = Server("[5 - Server]\nRun villages while players are away = true\nLowest server FPS while running a village = 5\nLog server stats every (minutes) = 1\n",
                    "connect Bob 0 0", "build MELVINEX_VillageBanner 1000 1000", "build MELVINEX_VillageBanner 2000 1000", "build MELVINEX_VillageBanner 100 0",
                    "wait 5", "melvinex_village keepalive", "wait 60", "wait 60", "wait 60", "wait 20",
                    "melvinex_village keepalive fakefps 3", "wait 50", "melvinex_village serverstat");
            Assert.Equal(3, Regex.Matches(Status(shown), @"^  (\S+)\. ", RegexOptions.Multiline).Select(m => m.Groups[1].Value).Distinct().Count());

            // The two villages far from Bob get a turn each, one after the other; the one by him never does.
            string[] ran = Regex.Matches(shown, @"\[keepalive\] Running (\S+) \(no player near, a check\)\.").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, ran.Length);
            Assert.NotEqual(ran[0], ran[1]);
            Assert.Contains("Keep-alive is on.\nRunning " + ran[0] + " for ", shown);
            Assert.Contains("a player 100 m away runs it", shown);
            Assert.Contains("[keepalive] Leaving " + ran[0] + " (nothing to do).\n", shown);
            // The second runs under the FPS floor for half a minute: it is left and rests.
            Assert.Contains("[keepalive] Leaving " + ran[1] + " (too heavy for the server, 3 FPS, ", shown);
            Assert.Contains("[keepalive] " + ran[1] + " rests for 30 min.", shown);
            Assert.Contains(ran[1] + " rests after being too heavy, 30 min left.", shown.Substring(shown.IndexOf("$ melvinex_village serverstat", StringComparison.Ordinal)));
            // The stats go to the log once a minute.
            Assert.Equal(4, Regex.Matches(shown, @"\[serverstat\] Server FPS \d+ average").Count);
        }

        /// <summary>The first keep-alive status: a line "  Name. ..." for each village.</summary>
        private static string Status(string shown)
        {
            int from = shown.IndexOf("$ melvinex_village keepalive\n", StringComparison.Ordinal);
            int to = from < 0 ? -1 : shown.IndexOf("$ wait", from, StringComparison.Ordinal);
            return to < 0 ? "" : shown.Substring(from, to - from);
        }

        [Fact]
        public void WorldUnloadEmptiesTheCaches()
        {
            string shown = Server("[9 - Debug]\nDebug logging = true\n", "connect Bob 0 0", "build MELVINEX_VillageBanner 1000 1000", "wait 5");
            Assert.EndsWith("Static caches emptied (world unloaded).\n", shown);
            Assert.DoesNotContain("failed (logged once a minute)", shown);
        }

        private static int Count(Container c, string prefab) =>
            c.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void VillageCatchesUpOnceOnTheLumberAndMealsOfTheTimeAwayWhenItsBannerIsOwnedAgain()
        {
            VillageBanner b = Play.Village(0f, 12000f);
            Play.Do("wait 25", "melvinex_village arrive", "wait 5");
            // The Book offers the newcomer's job once they have walked home from the village edge.
            for (int i = 0; i < 12 && !VillageHome.Peek(b).Any(v => v.State == Core.VillagerState.Home); i++) Play.Do("wait 5");
            Play.Do("look banner", "use", "click Caretaker", "click Lumberjack", "key Escape");
            Assert.Contains(VillagerBody.All, v => v.VillageId == b.Id && Core.Roles.Name(v.Role) == "Lumberjack");
            string name = VillageHome.Load(b).Single().Name;
            // Set up in the morning, so the half day away holds the lumberjack's work and the evening meal.
            Play.Morning();
            Play.Do("build piece_chest_wood 4 12008", "at -10 12015", "build MELVINEX_FieldMarker -10 12015", "at -14 12012", "spawn Beech1 5",
                "at 1 12002", "give CookedMeat 10", "look pantry", "use", "put CookedMeat 10", "key Escape",
                "give AxeStone", "melvinex_village give " + name + " AxeStone", "wait 10");
            string id = b.Id;
            int meat = Count(b.GetComponentInChildren<Food.Pantry>().Container, "CookedMeat");

            // Away for half a day: the banner is unloaded, then owned again on the way back.
            Play.Do("at -600 12000", "wait 600", "at 2 12002");
            string back = Play.Do("wait 30", "wait 60");
            // Settled once: the lumberjack's wood of the time away, into the chest, and the meals, from the pantry.
            MatchCollection wood = Regex.Matches(back, name + @" brought (\d+) \S*[Ww]ood while nobody was near \(1\d(?:\.\d)? h\)");
            Assert.Single(wood);
            MatchCollection meals = Regex.Matches(back, @"While nobody was near \(1\d(?:\.\d)? h\) the village ate (\d+) meals?");
            Assert.Single(meals);
            Container chest = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => Vector3.Distance(c.transform.position, new Vector3(4f, 0f, 12008f)) < 0.1f);
            Assert.True(Count(chest, "Wood") >= int.Parse(wood[0].Groups[1].Value));
            b = VillageBanner.ById(id);
            Assert.InRange(Count(b.GetComponentInChildren<Food.Pantry>().Container, "CookedMeat"), 0, meat - int.Parse(meals[0].Groups[1].Value));
        }

        [Fact]
        public void UpkeepCountsEachTickSweepsTheCachesEachMinuteAndEnablesTheConsoleWhenAsked()
        {
            Play.Do("at 0 12600", "melvinex_village time reset", "wait 1");
            string time = Play.Do("melvinex_village time");
            Assert.Contains(", 20 frames.", time);
            foreach (string tick in new[] { "VillageNet.Tick", "StaticSweep.Tick", "VillageKeepAlive.Tick", "Villagers.BodyIndex.Tick" })
                Assert.Contains("  tick " + tick + ": ", time);

            // A smelter far behind the player is unloaded; the minute's sweep drops it from the stations.
            Play.Do("build smelter 0 12610");
            Smelter smelter = Stations.All.Last();
            Assert.Equal(new Vector3(0f, 0f, 12610f), smelter.transform.position);
            Play.Do("at 0 13600", "wait 61");
            Assert.True(smelter == null);
            Assert.DoesNotContain(Stations.All, s => s == null);

            // The F5 console is off until the setting asks, and then on for the session.
            Assert.False(global::Console.IsConsoleEnabled());
            VillageConfig.EnableConsole.Value = true;
            try { Play.Do("wait 1"); }
            finally { VillageConfig.EnableConsole.Value = false; }
            Play.Do("wait 1");
            Assert.True(global::Console.IsConsoleEnabled());
        }

        private static bool Throw() => throw new InvalidOperationException("a test fault");

        [Fact]
        public void ATickThatThrowsIsLoggedOnceAMinuteAndTheOtherTicksGoOn()
        {
            var harmony = new Harmony("hv-tests-fault");
            harmony.Patch(AccessTools.Method(typeof(VillageMap), nameof(VillageMap.Tick)), prefix: new HarmonyMethod(typeof(ServerTests), nameof(Throw)));
            try
            {
                string shown = Play.Do("at 0 13000", "melvinex_village time reset", "wait 5");
                Assert.Single(Regex.Matches(shown, @"tick VillageMap\.Tick failed \(logged once a minute\): System\.InvalidOperationException: a test fault"));
                string time = Play.Do("melvinex_village time");
                Assert.Contains("  tick VillageMap.Tick: ", time);
                Assert.Contains("  tick Villagers.BodyIndex.Tick: ", time);
                Assert.Single(Regex.Matches(Play.Do("wait 61"), @"tick VillageMap\.Tick failed"));
            }
            finally { harmony.UnpatchAll("hv-tests-fault"); }
        }
    }
}
