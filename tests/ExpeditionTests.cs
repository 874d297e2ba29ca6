/*
 * Drives expeditions end to end through Play.Do commands, the way a player would. A village is
 * founded, a villager is waited into it, and an expedition board is built beside the banner. Trips
 * are then planned by clicking through the Book's page. Each test uses its own x along z 10000 so
 * the villages stay apart. Results are read back from VillageHome, VillagerPack and ExpeditionHome
 * records as well as from screen text, so both the page and the stored state are checked.
 */
using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>Expeditions, through the start: the board, a trip planned in the Book, and its return.</summary>
    public class ExpeditionTests
    {
        /// <summary>A village at x z with one villager come to live in it; the villager's name.</summary>
        private static string Villager(float x, float z, out VillageBanner b)
        {
            b = Play.Village(x, z);
            // The arrive command brings a newcomer. The loop below then polls up to 20 times at 10
            // s each, about 200 s of game time, until the single record's state is Home.
            Play.Do("wait 25", "melvinex_village arrive");
            // They walk in from the village's edge.
            for (int i = 0; i < 20 && VillageHome.Load(b).Single().State != VillagerState.Home; i++) Play.Do("wait 10");
            // The loop above ends quietly after 20 rounds, so this assert is where a villager that
            // never reached home fails the test.
            Assert.Equal(VillagerState.Home, VillageHome.Load(b).Single().State);
            return VillageHome.Load(b).Single().Name;
        }

        /// <summary>The expedition board built 4 m east of the banner at x z.</summary>
        private static Container Board(float x, float z)
        {
            Assert.Contains("Built MELVINEX_ExpeditionBoard.", Play.Do("give Wood 10", "give LeatherScraps 2", "give Resin 2",
                "build MELVINEX_ExpeditionBoard " + F(x + 4) + " " + F(z)));
            // KeyOf is given the same point the board was built at, with y 0. Single throws if no
            // board, or more than one, maps to that key.
            return ExpeditionBoard.All.Single(d => d.Key == ExpeditionBoard.KeyOf(new Vector3(x + 4, 0f, z))).Container;
        }

        /// <summary>Plans a trip on the board's page (destination, length, the villager) and sends it; the Book is closed after.</summary>
        private static string Send(string name, string biome, string length)
        {
            // The order matters: look targets the board, altuse opens its page, and destination,
            // length and member are picked before Send. A member button is named TXCV_member_ plus
            // the villager's name. Escape closes the Book so later commands act on the world
            // again. The returned text is everything shown along the way.
            return Play.Do("look Expedition", "altuse", "click " + biome, "click " + length, "click TXCV_member_" + name, "click Send", "key Escape");
        }

        // The first of that name: a newcomer may come into a dead villager's bed.
        private static VillagerRecord Record(VillageBanner b, string name) => VillageHome.Load(b).First(v => v.Name == name);

        /// <summary>
        /// Adds up stack sizes of the items whose drop prefab has that name. Items with no drop
        /// prefab are skipped, so the result is 0 when nothing matches.
        /// </summary>
        private static int Count(Inventory inv, string prefab) => inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        [Fact]
        public void TheBoardInAVillageShowsItsHoverAndShiftUseOpensTheExpeditionsPage()
        {
            Play.Village(0f, 10000f);
            Board(0f, 10000f);
            string hover = Play.Do("look Expedition");
            Assert.Contains("Expedition board", hover);
            Assert.Contains("Plan an expedition", hover);

            // The page text is taken before Escape closes it. With no villagers, the team section
            // shows its empty message.
            string page = Play.Do("altuse", "screen", "key Escape");
            foreach (string part in new[] { "DESTINATION", "Meadows", "Ocean", "TRIP LENGTH", "half a day", "TEAM", "Nobody lives here yet.", "SEND THE EXPEDITION" })
                Assert.Contains(part, page);
        }

        [Fact]
        public void ABoardOutsideAVillageSaysSoAndOpensNoPlanner()
        {
            // The board goes 100 m from the village at 0 10000, well outside the 40 m circle a new
            // village has, so no village contains it.
            Play.Do("at 2 10102", "give Wood 10", "give LeatherScraps 2", "give Resin 2", "build MELVINEX_ExpeditionBoard 0 10100");
            Assert.Contains("Not inside a village", Play.Do("look Expedition"));
            string alt = Play.Do("altuse", "screen");
            Assert.Contains("The expedition board must stand inside a village.", alt);
            Assert.DoesNotContain("TRIP LENGTH", alt);
        }

        [Fact]
        public void ATripPlannedInTheBookEatsFromThePacksAndTakesTheTeamAway()
        {
            string name = Villager(200f, 10000f, out VillageBanner b);
            Board(200f, 10000f);
            // The player must hold the three berries before they can be moved into the villager's
            // pack.
            Play.Do("give Raspberry 3", "melvinex_village give " + name + " Raspberry 3");

            Assert.Contains(name + " set off for the Meadows. Back in about 0.5 days.", Send(name, "Meadows", "Short"));
            // A few seconds let the send take effect before the record is read.
            Play.Do("wait 3");
            VillagerRecord v = Record(b, name);
            Assert.Equal(VillagerState.Away, v.State);
            // A half-day trip is one meal a member.
            Assert.Equal(2, Count(VillagerPack.Load(v.Pack), "Raspberry"));
            // While away, the villager has no body in the world.
            Assert.DoesNotContain(VillagerBody.All, x => x != null && x.VillagerId == v.Id);
            Assert.Contains("meadows, half a day: " + name, Play.Do("melvinex_village trips"));
            Assert.Contains("1 expedition out", Play.Do("look Expedition"));

            // The village's owner turns away a team that is not at home.
            Assert.Contains("The expedition could not leave. Someone in the team is not at home.",
                Play.Capture(() => { ExpeditionHome.RequestStart(b, "board", "meadows", ExpeditionLength.Short, new List<string> { v.Id }); Example.World.Frames(2); }));
        }

        [Fact]
        public void ASeaTripNeedsAMooredBoatWhichSailsWithTheTeamAndComesBack()
        {
            string name = Villager(400f, 10000f, out VillageBanner b);
            Board(400f, 10000f);
            // Without a boat near the banner, the Ocean choice is refused before any length is
            // picked.
            Assert.Contains("No boat for this trip.", Play.Do("look Expedition", "altuse", "click Ocean", "click TXCV_member_" + name, "key Escape"));

            Play.Do("build Karve 400 10025");
            // Any ship within 30 m of the banner counts. The Karve at z 10025 sits 25 m from a
            // banner at z 10000.
            bool Moored() => Ship.Instances.Any(s => s != null && Vector3.Distance(s.transform.position, b.Position) < 30f);
            Assert.True(Moored());
            Assert.Contains(name + " set off for the Ocean in the $ship_karve.", Send(name, "Ocean", "Short"));
            Play.Do("wait 3");
            Assert.False(Moored());
            // A day runs 1200 s (0.01 day is 12 s), so half a day is 600 s. Waiting 610 s passes
            // the return with a 10 s margin.
            Play.Do("wait 610");
            Assert.True(Moored());
        }

        [Fact]
        public void ATripComesBackWhenItsTimeIsUpWithItsReportAndLoot()
        {
            string name = Villager(600f, 10000f, out VillageBanner b);
            Container board = Board(600f, 10000f);
            Play.Do("give Raspberry 1", "give KnifeFlint 1", "give ArmorLeatherChest 1", "melvinex_village give " + name + " Raspberry 1",
                "melvinex_village give " + name + " KnifeFlint 1", "melvinex_village give " + name + " ArmorLeatherChest 1");
            Send(name, "Meadows", "Short");
            // Waits until 5 s before the trip's Until, measured from the village clock. If Until
            // minus Now is 600, this waits 595 s, so the villager must still be away. The next 15
            // s then pass the return.
            Play.Do("wait " + F((float)(ExpeditionHome.Trips(b).Single().Until - VillageHome.Now) - 5f));
            Assert.Equal(VillagerState.Away, Record(b, name).State);
            Play.Do("wait 15");

            Assert.Contains("No expedition is out.", Play.Do("melvinex_village trips"));
            // The two Escapes back out of the Reports view and then the Book.
            string reports = Play.Do("look Expedition", "altuse", "click Reports", "screen", "key Escape", "key Escape");
            Assert.Contains(name + " came back from the Meadows after half a day.", reports);
            // The first entry in the list is the only report this village has.
            ExpeditionHome.ReportView report = ExpeditionHome.Parse(ExpeditionHome.Reports(b)[0]);

            // The loot is in the board's chest, as the report has it.
            foreach (KeyValuePair<string, int> loot in report.Loot)
                Assert.Equal(loot.Value, Count(board.GetInventory(), loot.Key));
            // The board's chest held nothing before the trip, so its total stack count must equal
            // the report's item count.
            Assert.Equal(report.Items, board.GetInventory().GetAllItems().Sum(i => i.m_stack));

            // Hurt as the report says, the kit worn, and what was learnt kept.
            VillagerRecord v = Record(b, name);
            // Either phrase in the report counts as hurt, and then the record must show Injured
            // rather than Home.
            bool hurt = report.Text.Contains(name + " was hurt") || report.Text.Contains(name + " was carried back");
            Assert.Equal(hurt ? VillagerState.Injured : VillagerState.Home, v.State);
            // The knife went along and was used, so it comes back with less than full durability.
            Assert.True(VillagerPack.Load(v.Pack).GetAllItems().Single(i => i.m_dropPrefab.name == "KnifeFlint").m_durability < 100f);
            // The knives skill is checked both ways: raised only when the report says so,
            // otherwise left at 0.
            float knives = SkillRules.Level(SkillRules.Decode(v.Skills), "Knives");
            if (report.Text.Contains(name + " got better at knives")) Assert.True(knives > 0f);
            else Assert.Equal(0f, knives);
        }

        [Fact]
        public void UnderPermadeathAFallenMemberDiesAndTheirPackComesBackToTheBoard()
        {
            string name = Villager(800f, 10000f, out VillageBanner b);
            Container board = Board(800f, 10000f);
            Play.Do("give Resin 2", "melvinex_village give " + name + " Resin 2", "build Karve 800 10025");
            // The setting is global. The finally below puts it back so other tests run without
            // permadeath.
            VillageConfig.Permadeath.Value = true;
            try
            {
                // Unarmed and unfed at sea, a villager falls on about one short trip in five.
                for (int i = 0; i < 60 && Record(b, name).State != VillagerState.Dead; i++)
                {
                    // An injured villager is healed first, since a team member who is not at home
                    // stops the trip from leaving.
                    if (Record(b, name).State == VillagerState.Injured) Play.Do("melvinex_village heal " + name, "wait 3");
                    Send(name, "Ocean", "Short");
                    // 610 s covers one short trip, as in the sea-trip test.
                    Play.Do("wait 610");
                }
            }
            finally
            {
                VillageConfig.Permadeath.Value = false;
            }
            Assert.Equal(VillagerState.Dead, Record(b, name).State);
            Assert.Contains(name + " did not come back.", ExpeditionHome.Reports(b)[0]);
            // Both Resin from the fallen villager's pack land in the board's chest.
            Assert.Equal(2, Count(board.GetInventory(), "Resin"));
            // The dead villager's pack is emptied to an empty string once its items are handed to
            // the board.
            Assert.Equal("", Record(b, name).Pack);
        }
    }
}
