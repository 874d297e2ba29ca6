using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The station tender, on villages in the band z 22000..23900: the orders set on a smelter or kiln through its switch.</summary>
    public class TenderTests
    {
        [Fact]
        public void TenderSmeltsTheOreAMakeOrderOnTheSmelterAsksWithCoalFromTheChestsAndStoresTheBars()
        {
            const float z = 22000f;
            Villager(0f, z, "Station tender");
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "give CopperOre 8", "give Coal 20", "at 4 " + F(z + 7), "look chest", "use",
                "put CopperOre 8", "put Coal 20", "key Escape", "build smelter -6 " + F(z + 10));
            Morning();
            // Shift+E on the smelter's ore switch opens its page in the Book: a Make order for six bars.
            string page = Play.Do("at -6 " + F(z + 8), "look add_ore", "altuse", "click Make", "type 6", "click ADD ORDER", "screen", "key Escape");
            Assert.Contains("0 made of 6", page);
            Assert.Contains("village orders make 6 $item_copper", Play.Do("look add_ore"));
            // A bar takes 30 s and two coal; the order is done and dropped once six are made.
            Assert.Contains("Order done. 6 $item_copper made at the $piece_smelter.", Play.Do("wait 300"));
            Inventory chest = Chest(4f, z + 8).GetInventory();
            Assert.Equal(6, Count(chest, "Copper"));
            Assert.Equal(2, Count(chest, "CopperOre"));
            Assert.InRange(Count(chest, "Coal"), 1, 8);
            Smelter smelter = Stations.All.Single(s => s != null && s.transform.position.z == z + 10);
            Assert.Empty(Stations.Orders(smelter));
            Assert.Equal(0, Stations.Queued(smelter));
        }

        [Fact]
        public void TenderKeepsTheCoalAKeepOrderOnTheKilnAsksBurningNoMoreWoodThanThat()
        {
            const float z = 22200f;
            Villager(0f, z, "Station tender");
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "give Wood 30", "at 4 " + F(z + 7), "look chest", "use",
                "put Wood 30", "key Escape", "build charcoal_kiln -6 " + F(z + 10));
            Morning();
            Assert.Contains("Keep in stock 8", Play.Do("at -6 " + F(z + 8), "look add_wood", "altuse", "click Keep in stock", "type 8", "click ADD ORDER", "screen", "key Escape"));
            // The kiln burns no fuel: a coal every 15 s, collected at its output and stored until eight are in the chest.
            Play.Do("wait 240");
            Inventory chest = Chest(4f, z + 8).GetInventory();
            Assert.Equal(8, Count(chest, "Coal"));
            Assert.Equal(22, Count(chest, "Wood"));
        }
    }
}
