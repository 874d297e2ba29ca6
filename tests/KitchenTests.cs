using System.Globalization;
using System.Linq;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The cook's oven and cauldron, the alchemist's cauldron, and the carts of the lumberjack and of a follower;
    /// villages in the band z 28000..29900.</summary>
    public class KitchenTests
    {
        /// <summary>The player opens the chest at x z and puts the items into it.</summary>
        private static void Stock(float x, float z, params (string item, int n)[] items)
        {
            Play.Do("at " + F(x) + " " + F(z - 1), "look chest", "use");
            foreach (var (item, n) in items) Play.Do("give " + item + " " + n, "put " + item + " " + n);
            Play.Do("key Escape");
        }

        [Fact]
        public void CookMakesDoughAtTheCauldronFuelsTheOvenBakesBreadAndFillsThePantry()
        {
            const float z = 28000f;
            var body = Body(Villager(0f, z, "Cook"));
            Morning();
            Play.Do("build piece_chest_wood 4 " + F(z + 8));
            Stock(4f, z + 8, ("BarleyFlour", 10), ("Wood", 5));
            Play.Do("build piece_oven -6 " + F(z + 8), "build fire_pit -6 " + F(z + 2), "build piece_cauldron -6 " + F(z + 2));
            string order = Play.Do("at 2 " + F(z + 2), "look banner", "use", "click Work", "click $item_bread", "click Add order", "screen", "key Escape");
            Assert.Contains("Keep in stock 10", order);
            Play.Do("wait 200");
            // Ten flour make four dough at the cauldron; the oven, given wood, bakes them into four loaves for the pantry, less what the cook ate.
            var pantry = Food.Pantry.In(Village.VillageBanner.ById(body.VillageId)).Single().Container.GetInventory();
            Assert.InRange(Count(pantry, "Bread"), 2, 4);
            Assert.Equal(0, Count(Chest(4f, z + 8).GetInventory(), "BarleyFlour"));
            Assert.InRange(Count(Chest(4f, z + 8).GetInventory(), "Wood"), 1, 4);
            var oven = Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None).Single(c => c.transform.position.z == z + 8);
            Assert.True(oven.GetFuel() > 0f);
            for (int i = 0; i < oven.m_slots.Length; i++)
            {
                oven.GetSlot(i, out string left, out _, out _);
                Assert.Equal("", left);
            }
        }

        [Fact]
        public void AlchemistMakesTheMeadBaseAtTheCauldronAndFillsTheFermenter()
        {
            const float z = 28400f;
            Villager(0f, z, "Alchemist");
            Morning();
            Play.Do("build piece_chest_wood 4 " + F(z + 8));
            Stock(4f, z + 8, ("Honey", 10), ("Raspberry", 10));
            Play.Do("build fire_pit -6 " + F(z + 2), "build piece_cauldron -6 " + F(z + 2), "at 10 " + F(z), "build fermenter 11 " + F(z - 1));
            Play.Do("at 2 " + F(z + 2), "look banner", "use", "click Work", "click Brewing", "click $item_meadtasty", "click Add order", "key Escape");
            Play.Do("wait 150");
            Assert.Equal(0, Count(Chest(4f, z + 8).GetInventory(), "Honey"));
            Assert.Contains("Fermenting", Play.Do("at 10 " + F(z), "look fermenter"));
        }

        [Fact]
        public void LumberjackPullsTheCartToTheForestLoadsTheWoodAndUnloadsItIntoTheChests()
        {
            const float z = 28200f;
            Villager(0f, z, "Lumberjack");
            Morning();
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "build piece_chest_wood 6 " + F(z + 11), "give AxeStone",
                "at 4 " + F(z + 7), "look chest", "altuse", "use", "put AxeStone 1", "key Escape", "build Cart 20 " + F(z + 20),
                "at -10 " + F(z + 19), "build MELVINEX_FieldMarker -10 " + F(z + 19));
            foreach ((float x, float dz) in new[] { (-14f, 12f), (-10f, 12f), (-6f, 12f) })
                Play.Do("at " + F(x) + " " + F(z + dz), "spawn Beech1");
            Play.Do("at 2 " + F(z + 2));
            Vagon cart = Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None).Single(c => Mathf.Abs(c.transform.position.z - z) < 40f);
            bool carried = false;
            for (int i = 0; i < 180 && Count(Chest(6f, z + 11).GetInventory(), "Wood") < 15; i++)
            {
                Play.Do("wait 5");
                carried |= Count(cart.m_container.GetInventory(), "Wood") > 0;
            }
            // The forest is felled, and the wood went by cart to the chests; the cart stands empty again.
            Assert.Equal(15, Count(Chest(6f, z + 11).GetInventory(), "Wood"));
            Assert.True(carried);
            Assert.Empty(cart.m_container.GetInventory().GetAllItems());
            Assert.Contains("Cart empty", Play.Do("look banner", "use", "click Work", "click Forest", "screen", "key Escape"));
        }

        [Fact]
        public void LumberjackPullsTheCartToAFarForestInOneHaul()
        {
            const float z = 29200f;
            VillagerBody body = Body(Villager(0f, z, "Lumberjack"));
            Morning();
            // He has his morning meal first, so no meal puts the haul down.
            string ate = Play.Do("give CookedMeat 2", "at 1 " + F(z + 2), "look pantry", "use", "put CookedMeat 2", "key Escape");
            for (int i = 0; i < 30 && !ate.Contains("[meal] " + body.VillagerName + " ate"); i++) ate += Play.Do("wait 2");
            Play.Do("build piece_chest_wood 4 " + F(z + 8), "build piece_chest_wood 6 " + F(z + 11), "give AxeStone",
                "at 4 " + F(z + 7), "look chest", "altuse", "use", "put AxeStone 1", "key Escape", "build Cart 20 " + F(z + 20),
                "at -110 " + F(z + 19), "build MELVINEX_FieldMarker -110 " + F(z + 19), "spawn Beech1");
            // The player stands halfway, so both ends of the 130 m haul stay loaded; at a walk it takes more than a minute.
            string log = Play.Do("at -55 " + F(z + 10), "melvinex_village debug on");
            Vagon cart = Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None).Single(c => Mathf.Abs(c.transform.position.z - z) < 40f);
            for (int i = 0; i < 60 && cart.transform.position.x > -95f; i++) log += Play.Do("wait 5");
            Play.Do("melvinex_village debug off");
            Assert.Contains("hitched the cart", log);
            Assert.DoesNotContain("stopped Haul (took too long)", log);
            Assert.True(cart.transform.position.x < -95f, "the cart stands at " + cart.transform.position);
        }

        /// <summary>The player walks along x 0 to z, 10 m at a time, each time waiting (30 s at most) for the follower to come up, and
        /// returns their body (one whose area was put away meanwhile is made again).</summary>
        private static VillagerBody Walk(VillagerBody body, float from, float to)
        {
            string id = body.VillagerId;
            VillagerBody Now() => VillagerBody.All.FirstOrDefault(v => v != null && v.VillagerId == id);
            bool Behind(float gap) => Now() == null || Vector3.Distance(Now().transform.position, Play.World.Player.transform.position) > gap;
            for (float d = from; d != to; )
            {
                d = to > d ? Mathf.Min(d + 10f, to) : Mathf.Max(d - 10f, to);
                Play.Do("at 0 " + F(d));
                for (int i = 0; i < 30 && Behind(12f); i++) Play.Do("wait 1");
            }
            for (int i = 0; i < 30 && Behind(6f); i++) Play.Do("wait 1");
            return Now();
        }

        [Fact]
        public void FollowerLoadsTheCartAndWhenTheFullOneIsTakenPullsAnotherAlongNotHome()
        {
            const float z = 28600f, near = z + 70f;
            var body = Body(Villager(0f, z));
            Morning();
            try
            {
                Assert.Contains("Put 1 AxeStone into", IntoPack(body, "AxeStone", 1));
                Assert.Contains(body.VillagerName + " follows you", Play.Do("look " + body.VillagerName, "altuse", "click FOLLOW", "key Escape"));
                // A cart with 17 of its 18 slots full of stone, outside the village.
                body = Walk(body, z, near);
                // The stone is handed over a stack at a time: the player's pack may be near full with what earlier tests left in it.
                Play.Do("build Cart 2 " + F(near), "at 2 " + F(near - 2), "look Container", "use");
                for (int i = 0; i < 17; i++) Play.Do("give Stone 50", "put Stone 50");
                Play.Do("key Escape");
                // Where the village's banner is not loaded, E on the follower opens the villager panel: take a cart. Back at the cart, they take it.
                body = Walk(body, near, z + 300f);
                Vector3 p = body.transform.position;
                Assert.Contains("takes the nearest free cart", Play.Do("at " + F(p.x + 1f) + " " + F(p.z), "look " + body.VillagerName, "altuse", "click Take a cart", "click Close"));
                body = Walk(body, z + 300f, near - 10f);
                Vagon a = Object.FindObjectsByType<Vagon>(FindObjectsSortMode.None).Single(c => Mathf.Abs(c.transform.position.z - near) < 30f);
                for (int i = 0; i < 60 && !(body.Helper.PullingCart && a.IsAttached(body.Humanoid)); i++) Play.Do("wait 1");
                Assert.True(body.Helper.PullingCart && a.IsAttached(body.Humanoid));

                // The player fells a tree behind the cart, which the follower leaves standing; a second, empty cart stands by.
                Vector3 at = a.transform.position;
                Play.Do("build Cart " + F(at.x + 12f) + " " + F(at.z + 6f), "at " + F(at.x) + " " + F(at.z - 13f), "spawn Beech1", "give AxeStone", "equip AxeStone", "look Beech1", "hit");
                for (int i = 0; i < 50 && body.Helper.PullingCart; i++) Play.Do("wait 0.1");
                Vector3 spot = a.m_attachPoint.position - a.m_attachOffset;
                Play.Do("at " + F(spot.x) + " " + F(spot.z), "look Cart");
                // What the follower gathered fills the cart, and they go round to its shafts to take it home; the player takes it first.
                for (int i = 0; i < 600 && body.Helper.Status != "taking the cart home"; i++) Play.Do("wait 0.1");
                Assert.Equal(18, a.m_container.GetInventory().GetAllItems().Count);
                Assert.Contains(a.m_container.GetInventory().GetAllItems(), i => i.m_dropPrefab.name != "Stone");
                Play.Do("use");
                Assert.True(a.IsAttached(Play.World.Player));
                // The failed hitch leaves no "home after hitching" behind: the follower takes the empty cart along and stays.
                string said = Play.Do("wait 20");
                Assert.True(body.Helper.PullingCart);
                Assert.False(body.Helper.Returning);
                Assert.DoesNotContain("Taking it home", said);
                Assert.True(Vector3.Distance(body.transform.position, Play.World.Player.transform.position) < 15f);
            }
            finally
            {
                // The follower goes home and the player, away from the cart, holds the hammer again, whatever happened, so none of it trails into other tests.
                if (body != null) { body.RequestWantCart(false); body.RequestFollow(0L); }
                Play.Do("at 0 " + F(z + 2), "wait 1", "equip Hammer");
            }
        }
    }
}
