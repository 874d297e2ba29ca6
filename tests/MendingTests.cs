using System.Globalization;
using System.Linq;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>Villagers mending gear at the workbench and repairing the village's pieces, each on its own village in the band z 26000..27900.</summary>
    public class MendingTests
    {
        private static ItemDrop.ItemData Axe(Inventory inv) =>
            inv.GetAllItems().Single(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeStone");

        private static WearNTear Wall(float x, float z) =>
            Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Single(w => w.name.StartsWith("woodwall") && Vector3.Distance(w.transform.position, new Vector3(x, 0f, z)) < 0.1f);

        /// <summary>A stone axe the player has worn down to 30 of 100, put into a new chest at x z.</summary>
        private static void WornAxeInAChest(float x, float z)
        {
            Play.Do("build piece_chest_wood " + F(x) + " " + F(z), "give AxeStone", "at " + F(x) + " " + F(z - 1), "look chest", "use", "put AxeStone 1", "key Escape");
            Axe(Chest(x, z).GetInventory()).m_durability = 30f;
        }

        [Fact]
        public void CaretakerRepairsAWallThePlayerDamaged()
        {
            Villager(0f, 26000f);
            // Struck at night, while the caretaker is in bed, so he mends nothing between the blows;
            // with the bare hands (the hammer is no weapon), 2 a blow.
            float f = EnvMan.instance.GetDayFraction();
            Play.Do("wait " + F((0.9f - f + 1f) % 1f * EnvMan.instance.m_dayLengthSec), "equip Hammer", "at 9 25996", "look woodwall");
            for (int i = 0; i < 15; i++) Play.Do("hit");
            Assert.Equal(0.7f, Wall(9f, 25998f).GetHealthPercentage(), 3);
            Morning();
            Play.Do("at 2 26002", "wait 60");
            Assert.Equal(1f, Wall(9f, 25998f).GetHealthPercentage());
        }

        [Fact]
        public void CaretakerMendsAWornAxeFromTheChestAtTheWorkbenchAndPutsItBack()
        {
            Villager(0f, 26200f);
            WornAxeInAChest(4f, 26208f);
            Play.Do("at 2 26202");
            Morning();
            Assert.Contains("job 1 worn item needs a workbench", Play.Do("wait 30", "melvinex_village villagers"));
            Play.Do("build piece_workbench -4 26206", "wait 60");
            Assert.Equal(100f, Axe(Chest(4f, 26208f).GetInventory()).m_durability);
        }

        [Fact]
        public void LumberjackMendsHisWornAxeAtTheWorkbench()
        {
            var body = Body(Villager(0f, 26400f, "Lumberjack"));
            Play.Do("at -10 26419", "build MELVINEX_FieldMarker -10 26419", "at 2 26402",
                "melvinex_village forest axe " + body.VillagerName + " AxeStone 0.3");
            Morning();
            Assert.Contains("my axe is worn out; I need a workbench in the village", Play.Do("wait 30", "melvinex_village villagers"));
            Play.Do("build piece_workbench -4 26406", "wait 60");
            Assert.Equal(100f, Axe(body.Pack.GetInventory()).m_durability);
        }

        [Fact]
        public void TheBannerMadeAtAWorkbenchIsRepairedOnlyOnceAWorkbenchStandsInTheVillage()
        {
            Villager(0f, 26600f);
            var banner = Village.VillageBanner.FindAt(new Vector3(0f, 0f, 26600f)).GetComponent<WearNTear>();
            Play.Do("equip Hammer", "at 1 26601", "look banner");
            for (int i = 0; i < 15; i++) Play.Do("hit");
            Morning();
            Play.Do("at 2 26602", "wait 60");
            Assert.Equal(0.7f, banner.GetHealthPercentage(), 3);
            Play.Do("build piece_workbench -4 26606", "wait 60");
            Assert.Equal(1f, banner.GetHealthPercentage());
        }

        [Fact]
        public void WornGearSetFromTheConsoleIsKeptWhenTheVillageReloads()
        {
            var body = Body(Villager(0f, 27200f));
            string name = body.VillagerName;
            Play.Do("at 2 27202", "melvinex_village forest axe " + name + " AxeStone 81");
            // The player walks off, so the village is put away from the pack's stored copy, and comes back.
            Play.Do("at 2 27900", "wait 10", "at 2 27202", "wait 5");
            body = Body(Village.VillageBanner.FindAt(new Vector3(0f, 0f, 27200f)));
            Assert.Equal(81f, Axe(body.Pack.GetInventory()).m_durability);
            Play.Do("melvinex_village wear " + name + " poor");
            float worn = Axe(body.Pack.GetInventory()).m_durability;
            Assert.True(worn < 81f);
            Play.Do("at 2 27900", "wait 10", "at 2 27202", "wait 5");
            body = Body(Village.VillageBanner.FindAt(new Vector3(0f, 0f, 27200f)));
            Assert.Equal(worn, Axe(body.Pack.GetInventory()).m_durability);
        }

        [Fact]
        public void ACaretakerCarryingAWornAxeWhenTheVillageUnloadsStillMendsItAndPutsItBack()
        {
            var body = Body(Villager(0f, 26800f));
            Play.Do("build piece_workbench -25 26800");
            Morning();
            WornAxeInAChest(4f, 26808f);
            Play.Do("at 2 26802");
            for (int i = 0; i < 60 && body.Zdo.GetString(Jobs.SorterJob.KeyMend, "") == ""; i++) Play.Do("wait 1");
            Assert.Empty(Chest(4f, 26808f).GetInventory().GetAllItems());
            // The player walks off, so the village is put away with the axe in the caretaker's pack, and comes back.
            Play.Do("at 2 27600", "wait 10");
            Assert.True(body == null);
            Play.Do("at 2 26802", "wait 60");
            Assert.Equal(100f, Axe(Chest(4f, 26808f).GetInventory()).m_durability);
        }
    }
}
