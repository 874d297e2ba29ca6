/*
 * Works the village's Book pages and the older panels through the Play harness, in the same order
 * a player would use them. Each test sends command strings: moving the player, giving items,
 * building, looking, using, clicking labels, typing, pressing keys and waiting. It then checks the
 * game state on banners, records, bodies and markers, and the text that the "screen" command
 * returns. Each test lays its village at its own x and z spot inside the 14000-15900 band, so the
 * villages of different tests sit apart. Settled, built on Play.Village, is the shared setup for
 * tests that need one villager at home and awake, and Body finds that villager's body by village
 * id.
 */
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Expeditions;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Gui;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Ranching;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The Village Book and the older panels, opened where a player opens them and worked through their controls (band z 14000-15900).</summary>
    public class BookTests
    {
        /// <summary>Each test starts as a player with no screen open: a pause menu left open elsewhere is shut first.</summary>
        public BookTests()
        {
            // Escape is sent only while the pause menu shows, so a test that starts with nothing
            // open is left as it is.
            if (Menu.IsVisible()) Play.Do("key Escape");
        }

        /// <summary>
        /// This is the text currently on screen as the harness reports it; the assertions search it
        /// for labels and messages.
        /// </summary>
        private static string Screen() => Play.Do("screen");

        private static Player Me => Play.World.Player;

        /// <summary>A village with one villager recruited through the Book and settled in at home; the player stands by the banner, the Book shut.</summary>
        private static VillageBanner Settled(float x, float z)
        {
            VillageBanner b = Play.Village(x, z);
            // Twenty coins are given before RECRUIT is clicked. The player then walks to (x+2,
            // z+30) and back to (x+2, z+2); for x 0 and z 14300 that is 2 14330, then 2 14302.
            Play.Do("give Coins 20", "look Banner", "use", "click RECRUIT", "at " + F(x + 2) + " " + F(z + 30), "at " + F(x + 2) + " " + F(z + 2));
            // The test waits 10 s at a time, at most 12 times (120 s), and stops early once no
            // record of the village is in a state other than Home. The Single in the assert then
            // also demands exactly one villager.
            for (int i = 0; i < 12 && VillageHome.Load(b).Any(v => v.State != VillagerState.Home); i++) Play.Do("wait 10");
            Assert.Equal(VillagerState.Home, VillageHome.Load(b).Single().State);
            // By day, up and about (a sleeper fetches nothing).
            float f = EnvMan.instance.GetDayFraction();
            // When the day fraction f is before 0.3 or past 0.6, the clock moves on by (0.3 - f +
            // 1) % 1 of a day so that it lands on 0.3. For f = 0.8 that is 0.5 of a day; for f =
            // 0.1 it is 0.2 of a day.
            if (f < 0.3f || f > 0.6f) Play.Do("wait " + F((0.3f - f + 1f) % 1f * EnvMan.instance.m_dayLengthSec));
            // The test then waits up to 300 s, 10 s at a time, for the body to get up; the loop
            // ends at once if the body is not lying.
            for (int i = 0; i < 30 && Body(b).Lying; i++) Play.Do("wait 10");
            return b;
        }

        /// <summary>
        /// Null entries are skipped. Single throws when the village has no body or more than one,
        /// so every caller relies on exactly one villager.
        /// </summary>
        private static VillagerBody Body(VillageBanner b) => VillagerBody.All.Single(x => x != null && x.VillageId == b.Id);

        // ---- the Book ----

        [Fact]
        public void VillagePageRenamesRecruitsRingsTheBellAndUpgrades()
        {
            // A banner and a house with four marked beds.
            Play.Do("at 2 14002", "give Wood 30", "give LeatherScraps 4", "give Resin 2", "build MELVINEX_VillageBanner 0 14000");
            // Walls run along z 13998 and 14002, turned walls and the door stand along x 8 and x
            // 12, and four floor pieces fill the space between, so the house spans roughly x 8 to
            // 12 and z 13998 to 14002.
            Play.Do("build woodwall 9 13998", "build woodwall 11 13998", "build woodwall 9 14002", "build woodwall 11 14002",
                "build woodwall 12 13999 0 90", "build woodwall 12 14001 0 90", "build woodwall 8 13999 0 90", "build wood_door 8 14001 0 90",
                "build wood_floor 9 13999 2", "build wood_floor 9 14001 2", "build wood_floor 11 13999 2", "build wood_floor 11 14001 2");
            // The four beds stand in a row along z 14000. Each bed is marked with altuse while the
            // player stands on it.
            foreach (string bx in new[] { "8.55", "9.52", "10.49", "11.45" })
                Play.Do("build bed " + bx + " 14000", "at " + bx + " 14000", "look bed", "altuse");
            Play.Do("at 2 14002", "wait 25");
            // The banner is looked up at the point where it was built, (0, 0, 14000).
            VillageBanner b = VillageBanner.FindAt(new Vector3(0f, 0f, 14000f));

            // Clicking the current village name opens a text box; the typed name reaches the
            // banner and the page.
            Play.Do("look Banner", "use", "click " + b.VillageName, "type Hollowmere");
            Assert.Equal("Hollowmere", b.VillageName);
            Assert.Contains("Hollowmere", Screen());

            int coins = Me.GetInventory().CountItems("$item_coins");
            // The coin count is read before the 20 coins are given. An equal count afterwards
            // means recruiting took exactly those 20: c, then c + 20, then c.
            Play.Do("give Coins 20", "click RECRUIT");
            Assert.Equal(coins, Me.GetInventory().CountItems("$item_coins"));
            Assert.Single(VillageHome.Load(b));
            // The page shows villagers over the limit, 1 of 6 at the first level; another test
            // below finds a village full at six.
            Assert.Contains("1 / 6", Screen());

            Play.Do("click RING THE BELL");
            Assert.True(b.Alarm);
            // Ringing sets the alarm and turns the button into ALL CLEAR, which switches the alarm
            // off again.
            Assert.Contains("ALL CLEAR", Screen());
            Play.Do("click ALL CLEAR");
            Assert.False(b.Alarm);

            // Three more come (admin), and the player carries the next tier's cost: the badge glows and Upgrade appears.
            Play.Do("melvinex_village arrive", "melvinex_village arrive", "melvinex_village arrive", "give Wood 100", "give Stone 80", "give FineWood 40", "give Bronze 20", "wait 3");
            Assert.Contains("UPGRADE", Screen());
            Play.Do("click UPGRADE", "wait 2");
            Assert.Equal(2, b.Level);
            // At level 2 the count reads 4 / 12: the same four villagers under a higher limit.
            Assert.Contains("4 / 12", Screen());
            Play.Do("at 2 14040");
        }

        [Fact]
        public void VillagerRowsRenameGiveAJobFollowAndFind()
        {
            VillageBanner b = Settled(0f, 14300f);
            string name = VillageHome.Load(b).Single().Name;
            // Clicking a villager's name on its row opens a name box, and the typed name is stored
            // in the record.
            Play.Do("look Banner", "use", "click " + name, "type Halvard", "wait 1");
            Assert.Equal("Halvard", VillageHome.Load(b).Single().Name);

            Play.Do("click Caretaker");
            // Clicking Caretaker brings up the text Animal keeper. Clicking Farmer then sets the
            // role to farmer in both the stored record and the live body.
            Assert.Contains("Animal keeper", Screen());
            Play.Do("click Farmer", "wait 1");
            Assert.Equal("farmer", VillageHome.Load(b).Single().Role);
            Assert.Equal("farmer", Body(b).Role);

            Play.Do("click FOLLOW", "wait 1");
            // FOLLOW stores the player's id on the body and turns the button into HOME. HOME sets
            // the id back to 0.
            Assert.Equal(Me.GetPlayerID(), Body(b).FollowId);
            Assert.Contains("HOME", Screen());
            Play.Do("click HOME", "wait 1");
            Assert.Equal(0L, Body(b).FollowId);

            string found = Play.Do("click Find");
            // Find answers with the villager's new name followed by "is ", and it shuts the Book.
            Assert.Contains("Halvard is ", found);
            Assert.False(Book.IsOpen);
        }

        [Fact]
        public void EscapeStillClosesTheBookAfterAVillageRename()
        {
            VillageBanner b = Play.Village(0f, 14600f);
            Play.Do("look Banner", "use", "click " + b.VillageName);
            // Escape first leaves the name box, the Book stays open.
            Play.Do("key Escape");
            Assert.True(Book.IsOpen);
            // A rename still goes through after that first Escape. The next Escape then shuts the
            // Book and leaves the pause menu shut.
            Play.Do("click " + b.VillageName, "type Ravnholt", "wait 3");
            Assert.Equal("Ravnholt", b.VillageName);
            Play.Do("key Escape");
            Assert.False(Book.IsOpen);
            Assert.False(Menu.IsVisible());
        }

        [Fact]
        public void ExpeditionsPageSendsATeamAndShowsReports()
        {
            VillageBanner b = Settled(0f, 14900f);
            string name = VillageHome.Load(b).Single().Name;
            // Building the board costs Wood, LeatherScraps and Resin. Altuse on the board opens
            // the Book's expeditions page, which shows TRIP LENGTH.
            Play.Do("give Wood 10", "give LeatherScraps 2", "give Resin 2", "build MELVINEX_ExpeditionBoard 4 14904", "look ExpeditionBoard", "altuse");
            Assert.Contains("TRIP LENGTH", Screen());
            Play.Do("click Meadows", "click " + name, "click Short");
            // The success chance shows once a biome, the villager and a trip length have been
            // picked.
            Assert.Contains("SUCCESS CHANCE", Screen());
            Play.Do("click SEND THE EXPEDITION", "wait 2");
            // Sending puts the villager's record in the Away state, and the page lists the team as
            // "name, biome".
            Assert.Equal(VillagerState.Away, VillageHome.Load(b).Single().State);
            Assert.Contains(name + ", Meadows", Screen());
            Play.Do("click VILLAGE");
            // The village page now reports the villager as away, with the name inside the bold and
            // colour tags.
            Assert.Contains(name + "</color></b> is on an expedition.", Screen());
            Play.Do("click EXPEDITIONS");

            Play.Do("click Reports");
            Assert.Contains("No expedition has come back yet.", Screen());
            // On the Reports tab the first Escape leaves the tab: the Book stays open and the
            // pause menu stays shut. Only the second Escape closes the Book.
            Play.Do("key Escape");
            Assert.True(Book.IsOpen);
            Assert.False(Menu.IsVisible());
            Assert.DoesNotContain("No expedition has come back yet.", Screen());
            Play.Do("key Escape");
            Assert.False(Book.IsOpen);
        }

        [Fact]
        public void WorkPageTakesStationKitchenAndFishingOrders()
        {
            VillageBanner b = Play.Village(0f, 15200f);
            // Altuse on the smelter's ore slot opens that station's work page, where the station
            // is named by its key $piece_smelter.
            Play.Do("build smelter -6 15210", "at -6 15208", "look add_ore", "altuse");
            Assert.Contains("$piece_smelter", Screen());
            Play.Do("click ADD ORDER", "wait 1");
            Smelter smelter = Stations.In(b).Single();
            // ADD ORDER makes one order with Copper as its output; Stations.In finds the village's
            // single smelter.
            Assert.Equal("Copper", Stations.Orders(smelter).Single().Output);

            // A chest with raw meat: the kitchen offers cooked meat.
            Play.Do("at 4 15209", "give Wood 10", "build piece_chest_wood 4 15210", "look chest", "use", "give RawMeat 5", "put RawMeat 5", "key Escape");
            Play.Do("at 2 15202", "look Banner", "use", "click WORK", "click Kitchen", "click ADD ORDER", "wait 1");
            Assert.Equal("CookedMeat", b.Pantry.Orders.Single().Output);

            Play.Do("click Fishing", "click Keep fish in stock", "wait 1");
            Assert.Equal(FishMode.Keep, b.Pantry.FishMode);
            Play.Do("at 2 15240");
        }

        [Fact]
        public void WorkPageSetsForestsFieldsAndPastures()
        {
            VillageBanner b = Play.Village(0f, 15500f);
            // Two beeches are spawned near the spot where the marker is built, at (20, 15520).
            // Using the marker opens its forest page with ZONE RADIUS.
            Play.Do("give Wood 20", "at 16 15516", "spawn Beech1 2", "at 20 15518", "build MELVINEX_FieldMarker 20 15520", "look FieldMarker", "use");
            Assert.Contains("ZONE RADIUS", Screen());
            // The marker is found by its village, which this test checks as well.
            FieldMarker forest = FieldMarker.All.Single(m => m != null && m.Village == b);
            Play.Do("click +", "wait 1");
            // One click of + leaves the radius at 14.
            Assert.Equal(14f, forest.Radius);
            // The beeches: left standing, and planted.
            Play.Do("click TXCV_sw_Beech", "click TXCV_pw_Beech", "wait 1");
            // Each click puts the beech on one of the two lists, so each list ends with a single
            // entry.
            Assert.Single(forest.SkipTrees);
            Assert.Single(forest.PlantTrees);

            // Shift+E makes it a field; E then opens the farm, which offers the seeds in the chests as crops.
            Play.Do("key Escape", "at 4 15509", "give Wood 10", "build piece_chest_wood 4 15510", "look chest", "use", "give CarrotSeeds 10", "put CarrotSeeds 10", "key Escape");
            Play.Do("at 20 15518", "look FieldMarker", "altuse", "use");
            Assert.False(forest.IsForest);
            Assert.Contains("ADD FROM THE CHESTS AND THE PANTRY", Screen());
            Play.Do("click $item_carrot", "wait 1");
            // Clicking the carrot item sets the farm's crops to exactly one entry, stored as
            // Carrot.
            Assert.Equal(new[] { "Carrot" }, Farm.Of(b).Crops);

            Play.Do("at 0 15520", "build wood_gate 0 15525", "look wood_gate", "altuse", "click CHANGE", "click Boar", "wait 1");
            Pasture gate = Pasture.In(b).Single();
            // The gate becomes the village's only pasture; CHANGE and then Boar set its kind.
            Assert.Equal("Boar", gate.KindKey);
            Play.Do("click NOT A PASTURE", "wait 1");
            // NOT A PASTURE sets Off on the same gate object.
            Assert.True(gate.Off);
            Play.Do("at 0 15560");
        }

        [Fact]
        public void FoodPageAllowsFoodsAndLeadsToTheKitchen()
        {
            VillageBanner b = Play.Village(0f, 15800f);
            Play.Do("look Pantry", "altuse");
            Assert.Contains("WHO IS HUNGRY", Screen());
            Play.Do("click Only cooked", "wait 1");
            // Only cooked takes Raspberry off the allowed list and keeps CookedMeat; Allow all
            // puts Raspberry back.
            Assert.DoesNotContain("Raspberry", b.Pantry.Allowed);
            Assert.Contains("CookedMeat", b.Pantry.Allowed);
            Play.Do("click Allow all", "wait 1");
            Assert.Contains("Raspberry", b.Pantry.Allowed);
            Play.Do("click Open the kitchen");
            // The food page links to the kitchen, whose page shows COOK ORDERS.
            Assert.Contains("COOK ORDERS", Screen());
            Play.Do("at 2 15840");
        }

        [Fact]
        public void StoragePageFindsAndFetches()
        {
            VillageBanner b = Settled(300f, 14000f);
            Play.Do("at 304 14009", "give Wood 10", "build piece_chest_wood 304 14010", "look chest", "use", "give Flint 12", "put Flint 12", "key Escape");
            Play.Do("at 302 14002", "look Banner", "use", "click STORAGE", "type flint");
            string shown = Screen();
            // Typing on the storage page filters the list: flint shows the item and a line
            // beginning "Container, ".
            Assert.Contains("$item_flint", shown);
            Assert.Contains("Container, ", shown);
            Play.Do("type obsidian");
            // A search with no hits shows "Nothing matches.".
            Assert.Contains("Nothing matches.", Screen());

            // The filter is typed again because obsidian is still in the box. BRING then sends the
            // villager for 5 of the 12 flint in the chest, and both the reply and the page report
            // it.
            Assert.Contains("goes to fetch 5 $item_flint", Play.Do("type flint", "click BRING"));
            Assert.Contains("is bringing 5 $item_flint", Screen());
            Play.Do("at 302 14040");
        }

        [Fact]
        public void SagaPageTellsWhoCameAndTabsSwitch()
        {
            VillageBanner b = Settled(300f, 14300f);
            string name = VillageHome.Load(b).Single().Name;
            Play.Do("look Banner", "use", "click SAGA");
            string saga = Screen();
            Assert.Contains("The saga of " + b.VillageName, saga);
            // The saga page names the village and tells of the villager's arrival in it.
            Assert.Contains(name + " came to live in " + b.VillageName + ".", saga);
            Play.Do("click VILLAGE");
            // The VILLAGE tab switches back to the page that shows DOING NOW.
            Assert.Contains("DOING NOW", Screen());
            Play.Do("at 302 14340");
        }

        [Fact]
        public void TheBookClosesByItsSealWalkingAwayOrTheBannerGoingAndFlashesMessages()
        {
            // No bed, so recruiting is refused with a centre message, shown on the Book too.
            Play.Do("at 302 14602", "give Wood 10", "give LeatherScraps 4", "give Resin 2", "build MELVINEX_VillageBanner 300 14600");
            VillageBanner b = VillageBanner.FindAt(new Vector3(300f, 0f, 14600f));
            Play.Do("look Banner", "use", "give Coins 20", "click RECRUIT");
            // With no free bed the refusal appears on the Book as well, and the coins given are
            // not needed.
            Assert.Contains("No free villager bed.", Screen());

            Play.Do("click TXCV_close");
            // The close button shuts the Book without opening the pause menu.
            Assert.False(Book.IsOpen);
            Assert.False(Menu.IsVisible());
            // Moving to 302 14620, about 20 m from the banner at 300 14600, shuts a Book that was
            // just opened.
            Play.Do("look Banner", "use", "at 302 14620");
            Assert.False(Book.IsOpen);
            Play.Do("at 302 14602", "look Banner", "use");
            Assert.True(Book.IsOpen);
            // The player breaks the banner, blow by blow.
            for (int i = 0; i < 60 && b != null && b.IsValid; i++) Play.Do("hit");
            Assert.False(Book.IsOpen);
            Assert.False(Menu.IsVisible());
        }

        // ---- the older panels ----

        [Fact]
        public void VillagePanelRenamesRecoloursRingsAndCloses()
        {
            VillageBanner b = Play.Village(300f, 14900f);
            int colour = b.Color1;
            // The admin command opens the old village panel. With no bed marked yet, it tells how
            // to mark one.
            Play.Do("melvinex_village panel");
            Assert.Contains("Mark a free bed inside the circle with Shift + E.", Screen());
            // The typed name is applied by Rename. Main colour > moves Color1 on by one, and the
            // test compares the result through VillageRules.WrapColor.
            Play.Do("type Bramblewick", "click Rename", "click Main colour >", "click Ring the alarm bell", "wait 1");
            Assert.Equal("Bramblewick", b.VillageName);
            Assert.Equal(VillageRules.WrapColor(colour + 1), b.Color1);
            Assert.True(b.Alarm);
            Assert.Contains("Sound the all-clear", Screen());
            Play.Do("click Sound the all-clear", "click Food & cook");
            Assert.False(b.Alarm);
            // Food & cook switches the same panel to the pantry, titled with the village name
            // after a middle dot.
            Assert.Contains("Food & cook · Bramblewick", Screen());
            Play.Do("click Close");
            // Close leaves no text on screen.
            Assert.Empty(Screen().Trim());

            // A hamlet at its six villagers, with a bed still free, refuses a recruit before any coins are taken.
            foreach (string spot in new[] { "309 14899", "311 14899", "311 14901", "309 14901", "310 14898.5", "310 14901.5" })
                Play.Do("build bed " + spot, "at " + spot, "look bed", "altuse");
            Play.Do("at 302 14902", "wait 25");
            // Six arrivals fill the village to its limit while a bed is still free.
            for (int i = 0; i < 6; i++) Play.Do("melvinex_village arrive");
            Play.Do("give Coins 500", "melvinex_village panel");
            int coins = Me.GetInventory().CountItems("$item_coins");
            Assert.Contains(b.VillageName + " is full.", Play.Do("click Recruit", "wait 1"));
            // The coin count is read after the 500 coins are given. An unchanged count means the
            // refusal took none of them.
            Assert.Equal(coins, Me.GetInventory().CountItems("$item_coins"));
            Play.Do("click Close");
        }

        [Fact]
        public void VillagerPanelShowsTheVillagerAndSendsThemToFollow()
        {
            VillageBanner b = Settled(300f, 15200f);
            VillagerBody body = Body(b);
            // The player stands 1 m past the body along z.
            Play.Do("at " + F(body.transform.position.x) + " " + F(body.transform.position.z + 1f));
            // Only a villager whose banner is not loaded opens this panel; opened here directly.
            VillagerPanel.Open(body);
            Assert.Contains(body.VillagerName, Screen());
            Play.Do("click Follow me", "wait 1");
            // Follow me stores the player's id on the body; clicking TXCV_Follow then clears it to
            // 0.
            Assert.Equal(Me.GetPlayerID(), body.FollowId);
            Play.Do("click TXCV_Follow", "wait 1");
            Assert.Equal(0L, body.FollowId);
            Play.Do("click Close");
            Assert.Empty(Screen().Trim());
        }

        [Fact]
        public void BedPanelGivesABedToAVillager()
        {
            VillageBanner b = Settled(300f, 15500f);
            VillagerRecord v = VillageHome.Load(b).Single();
            // A second bed is built beside the house and marked. Using it opens its panel as a
            // free villager bed.
            Play.Do("build bed 311.45 15500", "at 311.45 15500", "look bed", "altuse", "use");
            Assert.Contains("Free villager bed", Screen());
            Play.Do("click Sleeps here", "wait 2");
            // The record v was loaded before Sleeps here, so a different BedId shows the villager
            // moved to the new bed. The panel then closes by itself.
            Assert.NotEqual(v.BedId, VillageHome.Load(b).Single().BedId);
            Assert.Empty(Screen().Trim());
        }

        [Fact]
        public void PantryPanelForbidsAFood()
        {
            VillageBanner b = Play.Village(300f, 15800f);
            Play.Do("melvinex_village pantry");
            // The admin command opens the old pantry panel, titled with the village name.
            Assert.Contains("Food & cook · " + b.VillageName, Screen());
            int allowed = b.Pantry.Allowed.Count;
            Play.Do("click Don't allow", "wait 1");
            // Don't allow drops the food shown, so one fewer food is allowed.
            Assert.Equal(allowed - 1, b.Pantry.Allowed.Count);
            // The food picker stays on the fisher's tab and shows the food that Allow acts on.
            Play.Do("click Tab", "click Tab", "click Food >");
            Assert.Contains("Don't allow", Screen());
            Play.Do("click Food allow", "wait 1");
            // Clicking Food allow drops a second food, leaving two fewer than at the start.
            Assert.Equal(allowed - 2, b.Pantry.Allowed.Count);
            Play.Do("click Close");
        }

        [Fact]
        public void StationPanelAddsAMakeOrder()
        {
            VillageBanner b = Play.Village(600f, 14000f);
            Play.Do("build smelter 594 14010", "at 594 14008", "melvinex_village orderpanel");
            // The order panel opens for the smelter near the player and is titled with its key and
            // the village name.
            Assert.Contains("$piece_smelter · " + b.VillageName, Screen());
            Play.Do("click +10", "click Make", "click Add order", "wait 1");
            StationOrder order = Stations.Orders(Stations.In(b).Single()).Single();
            Assert.Equal(OrderMode.Make, order.Mode);
            // After +10 and Make, the new order is in Make mode with a target of 30.
            Assert.Equal(30, order.Target);
            Play.Do("click Remove", "wait 1");
            // Remove leaves the smelter with no orders.
            Assert.Empty(Stations.Orders(Stations.In(b).Single()));
            Play.Do("click Close");
        }

        [Fact]
        public void ExpeditionPanelSendsATeam()
        {
            VillageBanner b = Settled(600f, 14300f);
            string name = VillageHome.Load(b).Single().Name;
            Play.Do("give Wood 10", "give LeatherScraps 2", "give Resin 2", "build MELVINEX_ExpeditionBoard 604 14304");
            // The Book's expeditions page always opens for a board in a village; the panel is opened here directly.
            ExpeditionPanel.Open(ExpeditionBoard.All.Single(x => x != null && x.Village == b));
            Assert.Contains("Expedition from " + b.VillageName, Screen());
            Play.Do("click " + name, "click Send the expedition", "wait 2");
            // Sending from the panel also puts the record in the Away state.
            Assert.Equal(VillagerState.Away, VillageHome.Load(b).Single().State);
            Play.Do("at 602 14340");
        }

        [Fact]
        public void ForestPanelGrowsTheZoneAndReplants()
        {
            Play.Village(600f, 14600f);
            Play.Do("give Wood 20", "at 620 14618", "build MELVINEX_FieldMarker 620 14620", "melvinex_village fieldpanel");
            // The marker is picked by the exact spot where it was built, not by its village.
            FieldMarker forest = FieldMarker.All.Single(m => m != null && m.transform.position.x == 620f && m.transform.position.z == 14620f);
            Assert.Contains("Forest · ", Screen());
            Play.Do("click +", "click Replant", "wait 1");
            Assert.Equal(14f, forest.Radius);
            // After + the radius is 14, and Replant shows as ticked with [x].
            Assert.Contains("[x]", Screen());
            Play.Do("click Close");
        }

        [Fact]
        public void PasturePanelChoosesTheAnimals()
        {
            VillageBanner b = Play.Village(600f, 14900f);
            Play.Do("at 600 14920", "build wood_gate 600 14925");
            // The Book's work page always opens for a gate in a village; the panel is opened here directly.
            PasturePanel.Open(Pasture.In(b).Single());
            Assert.Contains("Pasture · " + b.VillageName, Screen());
            Play.Do("click Kind >", "wait 1");
            Assert.Equal("Boar", Pasture.In(b).Single().KindKey);
            // A single click of Kind > sets the kind to Boar, on the pasture and on the panel.
            Assert.Contains("Boar", Screen());
            Play.Do("click Close");
        }
    }
}
