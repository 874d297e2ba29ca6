using System.Globalization;
using System.Linq;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The farmer growing turnips and the seed turnips that make their seed, with the share kept for seed set in the Book; villages in the band z 32000..33900.</summary>
    public class FarmTests
    {
        /// <summary>A village at x z with a farmer, a cultivator in the armory, a chest holding the given item, and hoed ground west of the banner.</summary>
        private static void Farm(float x, float z, string item, int n)
        {
            Villager(x, z, "Farmer");
            Play.Do("build piece_chest_wood " + F(x + 4) + " " + F(z + 8), "build piece_chest_wood " + F(x + 6) + " " + F(z + 11), "give Cultivator 2", "give " + item + " " + n,
                "at " + F(x + 4) + " " + F(z + 7), "look chest", "altuse", "use", "put Cultivator 1", "key Escape",
                "at " + F(x + 6) + " " + F(z + 10), "look chest", "use", "put " + item + " " + n, "key Escape",
                "build cultivate " + F(x - 10) + " " + F(z + 10), "at " + F(x + 2) + " " + F(z + 2));
        }

        /// <summary>In the morning (the farm's work starts now, not during the wait for it), Turnip picked on the Book's farm page, which stays open.</summary>
        private static void PickTurnip()
        {
            Morning();
            Assert.Contains("Clicked $item_turnip", Play.Do("look banner", "use", "click Work", "click Farming", "click $item_turnip"));
        }

        /// <summary>Sets the share of each turnip harvest kept for seed on the Book's farm page (the page is open).</summary>
        private static string Share(int pct) => Play.Do("click TXCV_reinvest_Turnip_" + pct, "screen", "key Escape");

        private static int Turnips(float x, float z) =>
            Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => Vector3.Distance(c.transform.position, new Vector3(x + 6, 0f, z + 11)) < 0.1f)
                .GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "Turnip").Sum(i => i.m_stack);

        private static int Sown(string plant, float z) =>
            Object.FindObjectsByType<Plant>(FindObjectsSortMode.None).Count(p => Utils.GetPrefabName(p.gameObject) == plant && Mathf.Abs(p.transform.position.z - z) < 50f);

        [Fact]
        public void WithNoSeedTheFarmerSowsSeedTurnipsFromNoMoreOfTheChestsTurnipsThanTheShareKeptForSeed()
        {
            const float z = 32000f;
            Farm(0f, z, "Turnip", 10);
            PickTurnip();
            // The 10% pan clicked again when the share is 10 sets it to nothing: the village's turnips are not for sowing.
            Play.Do("click TXCV_reinvest_Turnip_10");
            Assert.Contains("<b>0%</b>", Share(10));
            Play.Do("wait 90");
            Assert.Equal(0, Sown("sapling_seedturnip", z));
            Assert.Equal(10, Turnips(0f, z));

            // 30%: three of the ten may go into the ground as seed turnips; the rest stays in the chest.
            Play.Do("look banner", "use", "click Work", "click Farming");
            Assert.Contains("<b>30%</b>", Share(30));
            Play.Do("wait 90");
            int sown = Sown("sapling_seedturnip", z);
            Assert.InRange(sown, 1, 3);
            Assert.Equal(10 - sown, Turnips(0f, z));
            Assert.Equal(0, Sown("sapling_turnip", z));
        }

        [Fact]
        public void TheShareOfTheTurnipHarvestKeptForSeedIsSownAsSeedTurnipsAndTheRestStored()
        {
            const float z = 32200f;
            Farm(0f, z, "TurnipSeeds", 5);
            PickTurnip();
            Assert.Contains("<b>60%</b>", Share(60));
            // Five turnips sown from the seeds grow in 120 s; of the five harvested, 60% (three) are sown again as
            // seed turnips (600 s to grow), the other two, and each extra one the farmer's skill won at a pick, go to the chest.
            string said = Play.Do("melvinex_village debug on", "wait 300", "melvinex_village debug off");
            Assert.Equal(0, Sown("sapling_turnip", z));
            Assert.Equal(3, Sown("sapling_seedturnip", z));
            Assert.Equal(2 + System.Text.RegularExpressions.Regex.Matches(said, "one more Turnip").Count, Turnips(0f, z));
        }
    }
}
