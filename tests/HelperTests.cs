using System;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>A follower helps with the work the player does (LeaderActivity, HelperWork): fells the tree the player chops,
    /// mines the rock they mine, fishes beside them when they hold a rod. Villages in z 24000..25900.</summary>
    public class HelperTests : IDisposable
    {
        /// <summary>After each test the player holds the hammer again, as the other tests expect (a rod in hand reads as fishing to every follower).</summary>
        public void Dispose() => Play.Do("equip Hammer");

        /// <summary>A villager of a new village at x z, home, given the items ("name" or "name count") and food into their pack, then asked to follow.</summary>
        private static VillagerBody Follower(float x, float z, params string[] items)
        {
            VillageBanner b = Play.Village(x, z);
            var before = VillagerBody.All.Where(v => v != null).ToList();
            Play.Do("melvinex_village arrive", "wait 25");
            VillagerBody body = VillagerBody.All.Last(v => v != null && v.VillageId == b.Id && !before.Contains(v));
            // Only a villager at home can be asked to follow.
            for (int t = 0; t < 12 && VillageHome.Load(b).First(r => r.Id == body.VillagerId).State != VillagerState.Home; t++) Play.Do("wait 10");
            // With food for the trip, so hunger is not what they talk of.
            // Room in the player's own pack for what is handed over: earlier tests leave their tools and spoils in it.
            Inventory mine = Play.World.Player.GetInventory();
            foreach (ItemDrop.ItemData left in mine.GetAllItems().Where(i => i.m_dropPrefab == null || i.m_dropPrefab.name != "Hammer").ToList())
                if (mine.GetEmptySlots() < items.Length + 2) mine.RemoveItem(left);
            foreach (string[] it in items.Append("CookedMeat 5").Select(i => (i + " 1").Split(' ')))
            {
                IntoPack(body, it[0], int.Parse(it[1]));
                Assert.True(Has(body, it[0]) > 0, it[0] + " is not in the pack");
            }
            Play.Near(body);
            Assert.Contains(body.VillagerName + " follows you", Play.Do("altuse", "click Follow", "key Escape"));
            // They eat from the pack before they go, and what the meal said has passed.
            Play.Do("wait 40");
            return body;
        }

        /// <summary>The player walks up to the follower and sees the text in their hover (else it fails with the hover and the pack).</summary>
        private static void Shows(VillagerBody body, string text)
        {
            // The hover shows what they were doing at their last think (every 2 s), so give it a few seconds to catch up.
            string hover = Play.Near(body);
            for (int t = 0; t < 4 && !hover.Contains(text); t++) { Play.Do("wait 2"); hover = Play.Near(body); }
            Assert.True(hover.Contains(text), hover + "\npack: " + string.Join(", ", body.Pack.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack)));
        }

        private static int Has(VillagerBody body, string prefab) =>
            body.Pack.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static bool Near<T>(float x, float z) where T : MonoBehaviour =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Any(o => Vector3.Distance(o.transform.position, new Vector3(x, 0f, z)) < 10f);

        [Fact]
        public void FollowerFellsTheTreeThePlayerChopsAndTakesTheWood()
        {
            VillagerBody body = Follower(0f, 24000f, "AxeStone");
            Play.Do("at 0 24040", "wait 10", "spawn Beech1", "give AxeStone", "equip AxeStone", "wait 10");
            // Holding an axe is not chopping: the follower only follows.
            Shows(body, "Following you");
            Assert.Equal(0, Has(body, "Wood"));

            // One blow of the player's: the follower fells the tree, chops the log and the stump, and picks up what they leave.
            Assert.Contains("You hit it.", Play.Do("at 0 24040", "look Beech1", "hit", "wait 5"));
            Shows(body, "Felling with you");
            for (int t = 0; t < 12 && (Near<TreeBase>(0f, 24042f) || Near<TreeLog>(0f, 24042f) || Near<Destructible>(0f, 24042f) || Has(body, "Wood") < 5); t++) Play.Do("wait 5");
            Assert.False(Near<TreeBase>(0f, 24042f));
            Assert.False(Near<TreeLog>(0f, 24042f));
            Assert.Equal(5, Has(body, "Wood"));
            Assert.Equal(1, Has(body, "BeechSeeds"));
        }

        [Fact]
        public void FollowerWithoutAPickaxeSaysSoAndWithOneMinesTheRockThePlayerMines()
        {
            VillagerBody body = Follower(300f, 24000f);
            Play.Do("at 300 24040", "wait 10", "spawn rock4_copper", "give PickaxeAntler", "equip PickaxeAntler", "look rock4", "hit", "wait 3");
            Shows(body, "I have no pickaxe to help you mine");

            // Given one, the follower mines the rock out and picks up the ore.
            Play.Do("give PickaxeAntler");
            Play.Near(body);
            Play.Do("use", "put PickaxeAntler 1", "at 300 24040", "look rock4", "hit", "wait 5");
            Shows(body, "Mining with you");
            for (int t = 0; t < 12 && (Near<MineRock5>(300f, 24042f) || Has(body, "CopperOre") < 2); t++) Play.Do("wait 5");
            Assert.False(Near<MineRock5>(300f, 24042f));
            Assert.Equal(2, Has(body, "CopperOre"));
        }

        [Fact]
        public void FollowerFishesBesideThePlayerHoldingARod()
        {
            // The village by the lake north of (0, 24400), with fish in it.
            VillagerBody body = Follower(0f, 24390f, "FishingRod", "FishingBait 20");
            Play.Do("at 0 24400", "wait 5", "at 0 24430", "spawn Fish1 5", "at 0 24418", "wait 5", "give FishingRod", "equip FishingRod", "wait 10");
            Shows(body, "Fishing with");
            for (int t = 0; t < 18 && Has(body, "Fish1") == 0; t++) Play.Do("wait 10");
            Assert.Equal(1, Has(body, "Fish1"));
            Assert.True(Has(body, "FishingBait") < 20);
        }
    }
}
