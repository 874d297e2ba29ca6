using System.Globalization;
using System.Linq;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The villagers' jobs, each on its own village in the band z 6000..7900, given the world objects it needs.</summary>
    public class WorkTests
    {
        [Fact]
        public void CaretakerTidiesLooseItemsIntoAChestAndBringsThemBackFromTheStoragePage()
        {
            Villager(0f, 6000f);
            Play.Do("build piece_chest_wood 4 6008", "give Stone 5", "at 6 6004", "drop Stone 5");
            Morning();
            Play.Do("wait 60");
            Assert.Equal(5, Count(Chest(4f, 6008f).GetInventory(), "Stone"));
            Assert.Equal(0, Count(Play.World.Player.GetInventory(), "Stone"));

            string asked = Play.Do("at 2 6002", "look banner", "use", "click Storage", "type stone", "click Bring");
            Assert.Contains("goes to fetch 5", asked);
            Assert.Contains("brought 5", Play.Do("key Escape", "wait 90"));
            // They lie at the player's feet, to be picked up.
            Play.Do("look Stone", "use");
            Assert.Equal(5, Count(Play.World.Player.GetInventory(), "Stone"));
            Assert.Equal(0, Count(Chest(4f, 6008f).GetInventory(), "Stone"));
        }

        [Fact]
        public void LumberjackTakesTheAxeFromTheArmoryFellsTheForestStoresTheWoodAndReplants()
        {
            var b = Villager(0f, 6200f, "Lumberjack");
            Play.Do("build piece_chest_wood 4 6208", "build piece_chest_wood 6 6211", "give AxeStone",
                "at 4 6207", "look chest", "altuse", "use", "put AxeStone 1", "key Escape",
                "at -10 6219", "build MELVINEX_FieldMarker -10 6219", "at -14 6212", "spawn Beech1", "at -10 6212", "spawn Beech1", "at -6 6212", "spawn Beech1");
            bool InZone(Component c) => Vector3.Distance(c.transform.position, new Vector3(-10f, 0f, 6219f)) < 12f;
            Assert.Equal(3, Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None).Count(InZone));
            // Replanting is set in the Book, and the lumberjack is handed a cultivator into the pack.
            Assert.Contains("Clicked Replant", Play.Do("at 2 6202", "look banner", "use", "click Work", "click Forest", "click Replant", "key Escape"));
            var body = VillagerBody.All.Single(x => x.VillageId == b.Id);
            Assert.Contains("Put 1 Cultivator into", IntoPack(body, "Cultivator", 1));
            Play.Do("at 2 6202");
            Morning();
            Play.Do("wait 500");
            Assert.DoesNotContain(Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None), t => InZone(t));
            Assert.True(Count(Chest(6f, 6211f).GetInventory(), "Wood") >= 15);
            Assert.Equal(0, Count(Chest(4f, 6208f).GetInventory(), "AxeStone"));
            Assert.Equal(3, Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Count(p => InZone(p) && p.name.StartsWith("Beech_Sapling")));
        }

        [Fact]
        public void FarmerSowsTheCropPickedInTheBookOnHoedGroundHarvestsAndStores()
        {
            Villager(0f, 6400f, "Farmer");
            Play.Do("build piece_chest_wood 4 6408", "build piece_chest_wood 6 6411", "give Cultivator 2", "give CarrotSeeds 10",
                "at 4 6407", "look chest", "altuse", "use", "put Cultivator 1", "key Escape",
                "at 6 6410", "look chest", "use", "put CarrotSeeds 10", "key Escape",
                "build cultivate -10 6410", "build cultivate -10 6413");
            string page = Play.Do("at 2 6402", "look banner", "use", "click Work", "click Farming", "click $item_carrot", "screen", "key Escape");
            Assert.Contains("empty hoed spots", page);
            Assert.Contains("KEPT FOR SEED", page);
            Morning();
            Play.Do("wait 300");
            // Ten plants, each one carrot or more (the farmer's skill may pick a bonus one).
            Assert.InRange(Count(Chest(6f, 6411f).GetInventory(), "Carrot"), 10, 20);
            Assert.Equal(0, Count(Chest(6f, 6411f).GetInventory(), "CarrotSeeds"));
        }

        [Fact]
        public void CookRoastsWhatThePantryOrderAsksOverTheFireAndFillsThePantry()
        {
            var b = Villager(0f, 6600f, "Cook");
            // The order is put in the morning, so the meals the cook may eat of the roast are the day's first ones.
            Morning();
            Play.Do("build piece_chest_wood 4 6608", "give RawMeat 6", "at 4 6607", "look chest", "use", "put RawMeat 6", "key Escape",
                "build fire_pit -6 6608", "build piece_cookingstation -6 6608");
            string order = Play.Do("at 2 6602", "look banner", "use", "click Work", "click Kitchen", "click $item_cookedmeat", "click Add order", "screen", "key Escape");
            Assert.Contains("Keep in stock 10", order);
            Play.Do("wait 200");
            var pantry = Food.Pantry.In(b).Single().Container.GetInventory();
            // Six roasted and taken off the grill, less what the cook may have eaten at meals (a glutton eats twice); none burnt.
            Assert.InRange(Count(pantry, "CookedMeat"), 4, 6);
            var grill = Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None).Single(c => c.transform.position.z == 6608f);
            for (int i = 0; i < grill.m_slots.Length; i++)
            {
                grill.GetSlot(i, out string left, out _, out _);
                Assert.Equal("", left);
            }
            Assert.Equal(0, Count(Chest(4f, 6608f).GetInventory(), "RawMeat"));
            Assert.DoesNotContain(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.name.StartsWith("Coal") && d.transform.position.z > 6590f && d.transform.position.z < 6620f);
            string food = Play.Do("look banner", "use", "click Food", "screen", "key Escape");
            Assert.Matches(@"The pantry holds <b>[456] meals</b>", food);
        }

        [Fact]
        public void AlchemistFillsTheFermenterUnderTheRoofForTheBrewOrderAndTapsTheMeadIntoTheChests()
        {
            const float z = 7000f;
            Villager(0f, z, "Alchemist");
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "give MeadBaseTasty 2", "at 4 " + F(z + 7), "look chest", "use", "put MeadBaseTasty 2", "key Escape",
                "at 10 " + F(z), "build fermenter 11 " + F(z - 1));
            string order = Play.Do("at 2 " + F(z + 2), "look banner", "use", "click Work", "click Brewing", "click $item_meadtasty", "click Add order", "screen", "key Escape");
            Assert.Contains("Keep in stock 5", order);
            // A barrel ferments for two game days; then it is tapped and the six meads are stored.
            Morning();
            Play.Do("wait 2600");
            Morning();
            Play.Do("wait 300");
            Assert.Equal(6, Count(Chest(4f, z + 8).GetInventory(), "MeadTasty"));
            Assert.Equal(1, Count(Chest(4f, z + 8).GetInventory(), "MeadBaseTasty"));
        }

        [Fact]
        public void KeeperTakesTheHoneyLeadsAWildBoarIntoThePastureAndFeedsItFromTheChests()
        {
            const float z = 6800f;
            Villager(0f, z, "Animal keeper");
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "give Raspberry 10", "at 4 " + F(z + 7), "look chest", "use", "put Raspberry 10", "key Escape",
                "build piece_beehive -10 " + F(z - 10), "at 2 " + F(z + 2));
            // Two honey make a hive worth emptying; the bees make one in 1200 s.
            Play.Do("wait 2500");
            Morning();
            Play.Do("wait 300");
            Assert.True(Count(Chest(4f, z + 8).GetInventory(), "Honey") >= 2);

            // An 8 m pen west of the banner, its gate on the south side, made a boar pasture in the Book.
            Play.Do("at -16 " + F(z + 8), "build woodwall -19 " + F(z + 10), "build wood_gate -16 " + F(z + 10), "build woodwall -13 " + F(z + 10));
            foreach (float x in new[] { -19f, -17f, -15f, -13f }) Play.Do("build woodwall " + F(x) + " " + F(z + 18));
            foreach (float x in new[] { -20f, -12f })
                foreach (float dz in new[] { 11f, 13f, 15f, 17f }) Play.Do("build woodwall " + F(x) + " " + F(z + dz) + " 0 90");
            string page = Play.Do("look gate", "altuse", "click Change", "click Boar", "screen", "key Escape");
            Assert.Contains("Area <b>49 m²</b>", page);
            // Watched as it happens, within the same 300 s: a boar that wanders off before eating leaves its raspberry
            // lying, and the keeper, tidying when free, puts it back into the chest.
            string led = Play.Do("at -5 " + F(z + 25), "spawn Boar", "at 2 " + F(z + 2));
            bool fed = false;
            for (int i = 0; i < 30 && !(fed && led.Contains("brought a wild boar into the pasture")); i++)
            {
                led += Play.Do("wait 10");
                fed |= Count(Chest(4f, z + 8).GetInventory(), "Raspberry") < 10;
            }
            Assert.Contains("brought a wild boar into the pasture", led);
            Assert.True(fed);
            // A plain gate again, so the fence is no longer measured for the rest of the game.
            Assert.Contains("Clicked Not a pasture", Play.Do("at -16 " + F(z + 8), "look gate", "altuse", "click Not a pasture", "key Escape"));
        }

        [Fact]
        public void FisherKeepsTheNumberOfFishThePantryAsksCatchingThemFromTheLakeShoreWithRodAndBait()
        {
            // The stand-in world's lake lies north of this village.
            var b = Villager(0f, 7200f, "Fisher");
            Play.Do("build piece_chest_wood 4 7208", "build piece_chest_wood 6 7211", "give FishingRod", "give FishingBait 20",
                "at 4 7207", "look chest", "altuse", "use", "put FishingRod 1", "key Escape",
                "at 6 7210", "look chest", "use", "put FishingBait 20", "key Escape", "at 0 7230", "spawn Fish1 5");
            Assert.Contains("shore spot(s) around you", Play.Do("at 2 7202", "melvinex_village water 60"));
            Play.Do("look banner", "use", "click Work", "click Fishing", "click Keep fish in stock", "type 3", "key Escape");
            Assert.Equal(Core.FishMode.Keep, b.Pantry.FishMode);
            Morning();
            Play.Do("wait 300");
            Assert.Equal(3, Count(Chest(6f, 7211f).GetInventory(), "Fish1"));
            Assert.Equal(2, Fish.Instances.Count(f => f.transform.position.z > 7200f && f.transform.position.z < 7260f));
            // One bait a cast, and a fish may get away.
            Assert.InRange(Count(Chest(6f, 7211f).GetInventory(), "FishingBait") + VillagerBody.All.Where(x => x.VillageId == b.Id).Sum(x => Count(x.Pack.GetInventory(), "FishingBait")), 1, 17);
        }
    }
}
