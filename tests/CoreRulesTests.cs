using System.Collections.Generic;
using MELVINEX.Village.Core;
using Xunit;

namespace MELVINEX.Village.Tests
{
    public class RosterCodecTests
    {
        private static VillagerRecord Record(string id, VillagerState state)
        {
            // Builds a farmer record whose name holds the | and , characters, so a round trip
            // shows the codec escapes its own separators.
            var v = new VillagerRecord { Id = id, Name = "Astrid|the, Bold", Role = Roles.Farmer, State = state };
            v.Traits.Add("Brave");
            return v;
        }

        [Fact]
        public void RoundTripKeepsFieldsAndUnreadableLines()
        {
            var list = new List<VillagerRecord> { Record("a1", VillagerState.Away), Record("b2", VillagerState.Home) };
            // An unparseable line is appended after the encoded records; decoding keeps it aside
            // in Unreadable and encoding writes it back at the end unchanged.
            string text = VillagerCodec.Encode(list) + "garbage|line\n";
            var back = (VillagerList)VillagerCodec.Decode(text);

            Assert.Equal(2, back.Count);
            Assert.Equal("Astrid|the, Bold", back[0].Name);
            Assert.Equal(VillagerState.Away, back[0].State);
            // A record stored as Home decodes with WantsBody set.
            Assert.True(back[1].WantsBody);
            Assert.Equal(new[] { "garbage|line" }, back.Unreadable);
            Assert.EndsWith("garbage|line\n", VillagerCodec.Encode(back));
        }

        [Fact]
        public void UndefinedStateIsKeptAsUnreadableAndCountedAlive()
        {
            string good = VillagerCodec.Encode(new List<VillagerRecord> { Record("c3", VillagerState.Home) });
            string line = good.Split('\n')[1];
            string[] f = line.Split('|');
            // An undefined state number makes the line unreadable, as does the non-numeric x
            // below.
            f[12] = "9";
            string bad = string.Join("|", f);
            f[12] = ((int)VillagerState.Dead).ToString();
            // A Dead line with three extra fields on the end still decodes, so trailing fields are
            // tolerated.
            string dead = string.Join("|", f) + "|x|y|z";
            f[0] = "d4";
            f[12] = "x";
            var back = (VillagerList)VillagerCodec.Decode("v1\n" + bad + "\n" + string.Join("|", f) + "\n");

            Assert.Empty(back);
            Assert.Equal(2, back.Unreadable.Count);
            // Both unreadable lines still count as alive villagers, so losing a line never shrinks
            // the living count.
            Assert.Equal(2, back.UnreadableAlive);
            Assert.Equal(VillagerState.Dead, VillagerCodec.Decode("v1\n" + dead)[0].State);
            // A header with a later version than v1 is reported as newer.
            Assert.True(VillagerCodec.IsNewer("v2\n"));
        }
    }

    public class StationOrderTests
    {
        [Fact]
        public void OffRemovesAndModesOutsideKeepMakeAreDropped()
        {
            // The first field is the mode: 1 decodes as Keep and 2 as Make, while 0, 3 and a line
            // with an empty output are dropped, leaving Bread then Mead in file order.
            var list = StationOrderList.Decode("v1\n0|5|Coal|0\n1|5|Bread|0\n2|3|Mead|1\n3|5|Iron|0\n1|5||0");
            Assert.Equal(new[] { "Bread", "Mead" }, list.ConvertAll(o => o.Output));
            Assert.Equal(OrderMode.Keep, list[0].Mode);
            Assert.Equal(OrderMode.Make, list[1].Mode);

            // Setting a product to Off deletes its order instead of keeping it switched off.
            Assert.True(StationOrderList.Set(list, OrderMode.Off, 0, "Bread"));
            Assert.Single(list);
            Assert.Equal("v1\n2|3|Mead|1", StationOrderList.Encode(list));
        }

        [Fact]
        public void SetKeepsMadeOnlyForTheSameModeAndCapsTheList()
        {
            var list = new List<StationOrder>();
            StationOrderList.Set(list, OrderMode.Make, 5, "Bread");
            StationOrderList.AddMade(list, "Bread", 2);
            // Setting the same mode again keeps the made count of 2; switching to Keep resets it
            // to 0.
            StationOrderList.Set(list, OrderMode.Make, 9, "Bread");
            Assert.Equal(2, list[0].Made);
            StationOrderList.Set(list, OrderMode.Keep, 9, "Bread");
            Assert.Equal(0, list[0].Made);
            StationOrderList.Set(list, OrderMode.Make, 2, "Mead");
            // After AddMade brings Mead to its target of 2, the list holds a single order.
            Assert.NotNull(StationOrderList.AddMade(list, "Mead", 2));
            Assert.Single(list);

            // One order plus Max − 1 more fills the list to Max, so the next Set returns false.
            for (int i = 0; i < StationOrderList.Max - 1; i++) Assert.True(StationOrderList.Set(list, OrderMode.Keep, 1, "I" + i));
            Assert.False(StationOrderList.Set(list, OrderMode.Keep, 1, "One too many"));
            Assert.Equal(3, StationOrders.ToAdd(OrderMode.Keep, 10, 4, 0, 1, 2, 5));
            // With no mode there is no deficit, whatever the other numbers.
            Assert.Equal(0, StationOrders.Deficit(OrderMode.None, 10, 0, 0, 0));
        }
    }

    public class VillageTierTests
    {
        [Fact]
        public void UpgradeChecksVillagersNeighbourThenMaterials()
        {
            // Level 3 is a town and cannot be upgraded, even with 50 villagers.
            Assert.StartsWith("it is already a town", VillageTiers.CannotUpgrade(3, 50, _ => 999, 30f));
            // At level 1, 3 villagers is one short of the 4 needed.
            Assert.Equal("3 of 4 villagers living here", VillageTiers.CannotUpgrade(1, 3, _ => 999, 30f));
            // A neighbour 84 m away is refused and 85 m passes, the edge matching the level-2
            // radius of 45 (Radius(2, 30)) plus 40.
            Assert.StartsWith("a neighbour is too close", VillageTiers.CannotUpgrade(1, 4, _ => 999, 30f, 84f, 40f));
            string shortOf = VillageTiers.CannotUpgrade(1, 4, p => p == "Stone" ? 30 : 999, 30f, 85f, 40f, null, p => p == "Stone" ? 12 : 0);
            // The two counts appear to add: 30 in one place plus 12 in the other is 42 held, and
            // 38 short means a cost of 80 Stone, the amount the Book's upgrade test gives.
            Assert.Equal("short of 38 Stone", shortOf);
            // An empty string means nothing stops the upgrade.
            Assert.Equal("", VillageTiers.CannotUpgrade(1, 4, _ => 999, 30f));
            Assert.Equal(45f, VillageTiers.Radius(2, 30f));
        }
    }

    public class VillageRuleTests
    {
        [Fact]
        public void FoundingSpacingIsStrictAndPicksTheNearest()
        {
            var centres = new List<float[]> { new[] { 0f, 0f }, new[] { 50f, 0f } };
            // The nearer centre is exactly 50 m away and the spacing is 50, so a strict less-than
            // finds no conflict and returns −1.
            Assert.Equal(-1, VillageRules.TooCloseTo(100f, 0f, centres, 50f));
            // Both centres are within 50 m (30 and 20), and the nearer one, index 1, is returned.
            Assert.Equal(1, VillageRules.TooCloseTo(30f, 0f, centres, 50f));
            Assert.Equal(0, VillageRules.NearestVillage(10f, 0f, centres, 30f));
            // Both centres lie about 47.2 m away (the square root of 25² + 40²), beyond 30, so
            // there is no nearest village.
            Assert.Equal(-1, VillageRules.NearestVillage(25f, 40f, centres, 30f));
        }

        [Fact]
        public void BedStatusFollowsItsPriority()
        {
            // A nonzero owner (7) wins over every other input.
            Assert.Equal(BedStatus.PlayerOwned, VillageRules.ClassifyBed(true, 7, false, 0f, true, false));
            Assert.Equal(BedStatus.NotVillagerBed, VillageRules.ClassifyBed(false, 0, true, 1f, false, false));
            // The checks run in order: villager mark, roof, exposure (0.5 fails where 1 passes),
            // fire, and only then Ready.
            Assert.Equal(BedStatus.NoRoof, VillageRules.ClassifyBed(true, 0, false, 1f, false, false));
            Assert.Equal(BedStatus.TooExposed, VillageRules.ClassifyBed(true, 0, true, 0.5f, false, false));
            Assert.Equal(BedStatus.NoFire, VillageRules.ClassifyBed(true, 0, true, 1f, true, false));
            Assert.Equal(BedStatus.Ready, VillageRules.ClassifyBed(true, 0, true, 1f, true, true));
        }
    }
}
