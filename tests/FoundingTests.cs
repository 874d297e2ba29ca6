/*
 * Founds and runs villages the way a player does, using Play.Do commands for standing, giving,
 * building, looking, using and clicking. The tests cover several parts of village life. One is the
 * banner's refusal rules and circle, and another is naming and colours through the Book and the
 * sign input. Others are recruiting by coins, contract or wanderers, upgrading from chests plus
 * the player's inventory, and the routed take and give calls behind that upgrade. The rest are
 * breaking a banner into a waiting camp, notices sent to a connected peer, and distance limits.
 * Several tests change VillageConfig values and restore them in finally blocks so other tests are
 * unaffected.
 */
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>Founding and running a village, done as a player does it. Villages sit at z 2100, 300 m apart in x.</summary>
    public class FoundingTests
    {
        /// <summary>
        /// Inventory counts match an item's shared name token, so that token is looked up from the
        /// item's prefab first.
        /// </summary>
        private static int Count(string item) =>
            Play.World.Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        /// <summary>The player, standing by x z with what a banner costs, builds one there; what the game showed.</summary>
        private static string Banner(float x, float z) =>
            Play.Do("at " + F(x + 2) + " " + F(z + 2), "give Wood 10", "give LeatherScraps 4", "give Resin 2", "build MELVINEX_VillageBanner " + F(x) + " " + F(z));

        /// <summary>More beds in the house Play.Village builds 10 m east of the banner, each marked for villagers.</summary>
        private static void MoreBeds(VillageBanner b, params float[] dxdz)
        {
            // hx is the house's x, 10 m east of the banner.
            float hx = b.Position.x + 10f, z = b.Position.z;
            // dxdz holds (dx, dz) pairs, so an odd count would index past the end. Each bed is
            // built, then the player stands on it and alt-uses it to mark it for villagers.
            for (int i = 0; i < dxdz.Length; i += 2)
                Play.Do("build bed " + F(hx + dxdz[i]) + " " + F(z + dxdz[i + 1]), "at " + F(hx + dxdz[i]) + " " + F(z + dxdz[i + 1]), "look bed", "altuse");
            // The player returns near the banner and waits so the village takes in the new beds.
            Play.Do("at " + F(b.Position.x + 2) + " " + F(z + 2), "wait 25");
        }

        [Fact]
        public void ABannerFoundsAVillageWithItsCircleAndPinAndKeepsTheOthersAway()
        {
            // The banner's 10 Wood are given and then paid, so the count ends where it started.
            int wood = Count("Wood");
            Assert.Contains("Built MELVINEX_VillageBanner.", Banner(0f, 2100f));
            Assert.Equal(wood, Count("Wood"));       // 10 given, 10 paid
            VillageBanner b = VillageBanner.FindAt(new Vector3(0f, 0f, 2100f));
            // The id must be 32 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{32}$", b.Id);
            Assert.Contains(b.VillageName, VillageRules.DefaultNames);
            Assert.NotEqual(b.Color1, b.Color2);
            string name = b.VillageName;

            // The circle shows while the hammer is held near the banner, and not from afar.
            GameObject circle = b.transform.Find(VillageBanner.MarkerName).gameObject;
            // A short wait lets the circle update while the hammer is near.
            Play.Do("wait 2");
            Assert.True(circle.activeSelf);
            Assert.Equal(40f, circle.GetComponent<CircleProjector>().m_radius);
            // 300 m north, far beyond the 40 m circle.
            Play.Do("at 0 2400", "wait 2");
            Assert.False(circle.activeSelf);

            // The map pin appears only after a refresh, hence the 12 s wait.
            Play.Do("wait 12");
            Assert.Contains(Minimap.instance.GetPins(), p => p.m_name == name && p.m_pos == new Vector3(0f, 0f, 2100f));

            // Inside the minimum distance: refused with its message, nothing paid.
            int before = Count("Wood");
            // 2200 is 100 m from 2100, below the 150 m minimum. The Wood given for it stays with
            // the player.
            string refused = Banner(0f, 2200f);
            Assert.Contains("Too close to " + name + " (100 m). Villages must be 150 m apart.", refused);
            Assert.Contains("Could not build", refused);
            Assert.Equal(before + 10, Count("Wood"));
            // 2300 is 200 m from the first banner, so this one builds.
            Assert.Contains("Built", Banner(0f, 2300f));
            VillageBanner second = VillageBanner.FindAt(new Vector3(0f, 0f, 2300f));
            Assert.NotEqual(b.Id, second.Id);
            // The wait lets the info list include the second village.
            Assert.Contains(second.VillageName + " at (0.0, 0.0, 2300.0)", Play.Do("wait 11", "melvinex_village info"));
        }

        [Fact]
        public void TheBannerShowsItsVillageOpensTheBookAndTakesANewNameAndColours()
        {
            Banner(300f, 2100f);
            VillageBanner b = VillageBanner.FindAt(new Vector3(300f, 0f, 2100f));
            string hover = Play.Do("look VillageBanner");
            // The hover shows the village name twice, the second time in bold, then the resident
            // count.
            Assert.Contains(b.VillageName + ": <b>" + b.VillageName + "</b> · nobody lives here yet", hover);
            Assert.Contains("No villager beds yet", hover);
            Assert.Contains("Open village", hover);

            // Use opens the Book on the village page; its name is clicked and typed over.
            Play.Do("use");
            Assert.Contains(b.VillageName, Example.World.Screen());
            Assert.Contains("Waiting for the first villager.", string.Join("\n", Example.World.Screen()));
            // Clicking the name starts editing, typing replaces it, and Escape keeps the new name
            // and closes the Book.
            Play.Do("click " + b.VillageName, "type Eastwick", "key Escape");
            Assert.Equal("Eastwick", b.VillageName);
            Assert.DoesNotContain("Eastwick", Example.World.Screen());

            // Alt-use opens the banner's own text input.
            Assert.Contains("[text input] $piece_sign_input: Eastwick", Play.Do("look VillageBanner", "altuse"));
            // Spaces and bold tags are stripped: "   <b>Westwick</b>  " is stored as "Westwick".
            Play.Do("type   <b>Westwick</b>  ");
            Assert.Equal("Westwick", b.VillageName);

            Assert.Contains("Westwick is now Red/Blue.", Play.Do("melvinex_village color red blue"));
            Assert.Equal("Red", VillageRules.ColorName(b.Color1));
            Assert.Equal("Blue", VillageRules.ColorName(b.Color2));
            // The pin takes the new name after the next refresh.
            Play.Do("wait 11");
            Assert.Contains(Minimap.instance.GetPins(), p => p.m_name == "Westwick");
        }

        [Fact]
        public void CoinsAtTheBannerBringAVillagerWhoWalksIn()
        {
            VillageBanner b = Play.Village(600f, 2100f);
            // After the village settles, the player gets coins and opens the Book at the banner.
            Play.Do("wait 25", "give Coins 100", "look VillageBanner", "use");
            int coins = Count("Coins");
            string shown = Play.Do("click recruit");
            // The price comes from the recruit curve at step 0 and the configured base cost. After
            // one recruit, the button shows step 1.
            int cost = VillagerGen.RecruitCost(0, VillageConfig.RecruitBaseCost.Value);
            Assert.Contains("Recruited for " + cost + " coins. A villager is on the way.", shown);
            Assert.Equal(coins - cost, Count("Coins"));
            // The button now asks the next price on the curve.
            Assert.Contains(VillagerGen.RecruitCost(1, VillageConfig.RecruitBaseCost.Value).ToString(), Example.World.Screen());
            VillagerRecord v = VillageHome.Load(b).Single();
            Assert.Contains(v.Name + " is coming to live in " + b.VillageName + ".", shown);
            Assert.NotEmpty(v.Traits);

            // Two minutes pass for the recruit to walk in from outside.
            Play.Do("key Escape", "wait 60", "wait 60");
            VillagerBody body = VillagerBody.All.Single(x => x.VillagerId == v.Id);
            Assert.Equal(v.Name, body.VillagerName);
            // The body's stored hair index must match the record. The -1 default means a missing
            // key fails the test.
            Assert.Equal(v.HairIndex, body.Zdo.GetInt(VillagerBody.KeyHair, -1));
            Assert.Equal(VillagerState.Home, VillageHome.Load(b).Single().State);
            // Once home, the body stands within the village radius in x and z.
            Assert.True(VillageRules.DistanceXZ(body.transform.position.x, body.transform.position.z, b.Position.x, b.Position.z) < b.Radius);
        }

        [Fact]
        public void ARecruitmentContractUsedOnTheBannerBringsAVillager()
        {
            VillageBanner b = Play.Village(900f, 2100f);
            Play.Do("wait 25", "give MELVINEX_RecruitContract 2");
            int contracts = Count("MELVINEX_RecruitContract");
            Assert.Contains("Use a recruitment contract", Play.Do("look VillageBanner"));
            Assert.Contains("Used MELVINEX_RecruitContract on it.", Play.Do("useitem MELVINEX_RecruitContract"));
            Assert.Equal(contracts - 1, Count("MELVINEX_RecruitContract"));
            Assert.Single(VillageHome.Load(b), x => x.IsAlive);
            // The only bed is taken now: the second contract is kept.
            Assert.Contains("No free villager bed.", Play.Do("useitem MELVINEX_RecruitContract"));
            // A refused contract is not consumed.
            Assert.Equal(contracts - 1, Count("MELVINEX_RecruitContract"));
        }

        [Fact]
        public void WanderersComeByThemselvesUpToTheLimitPerBoss()
        {
            VillageBanner b = Play.Village(1200f, 2100f);
            MoreBeds(b, 1f, -1f);
            // The three settings are saved here so the finally block can restore them.
            float days = VillageConfig.WandererDays.Value;
            int atStart = VillageConfig.WanderersAtStart.Value, perBoss = VillageConfig.WanderersPerBoss.Value;
            try
            {
                // The settings: one every 0.01 day (12 s), one before any boss, one more per boss.
                VillageConfig.WandererDays.Value = 0.01f;
                VillageConfig.WanderersAtStart.Value = 1;
                VillageConfig.WanderersPerBoss.Value = 1;
                // At 12 s per wanderer, 20 s is time for one to come.
                Play.Do("wait 20");
                Assert.Single(VillageHome.Load(b), x => x.IsAlive);
                // After 50 s there is still only one, since the cap before any boss is 1.
                Play.Do("wait 30");
                Assert.Single(VillageHome.Load(b), x => x.IsAlive);
                Assert.Contains("No wanderers. Upgrade the village or defeat a boss for more.", Play.Do("melvinex_village here"));
                // Setting the boss key raises the cap by one per boss, to 2.
                Play.Do("setkey defeated_eikthyr", "wait 20");
                Assert.Equal(2, VillageHome.Load(b).Count(x => x.IsAlive));
                // The village's stored wanderer count follows the arrivals.
                Assert.Equal(2, b.Zdo.GetInt(VillageHome.KeyWanderers));
            }
            finally
            {
                // The boss key and settings are restored even if an assert fails.
                Play.Do("removekey defeated_eikthyr");
                VillageConfig.WandererDays.Value = days;
                VillageConfig.WanderersAtStart.Value = atStart;
                VillageConfig.WanderersPerBoss.Value = perBoss;
            }
        }

        [Fact]
        public void AHamletGrowsIntoAVillagePaidFromItsChestsAndThePlayer()
        {
            VillageBanner b = Play.Village(1500f, 2100f);
            // Three more beds join the house's first, making four.
            MoreBeds(b, -1f, -1f, 1f, -1f, 1f, 1f);
            Play.Do("give MELVINEX_RecruitContract 4", "look VillageBanner");
            // One contract per free bed fills all four.
            for (int i = 0; i < 4; i++) Play.Do("useitem MELVINEX_RecruitContract");
            Assert.Equal(4, VillageHome.Load(b).Count(x => x.IsAlive));

            // A chest by the banner gets 100 Wood and 80 Stone, each put in two moves.
            Play.Do("build piece_chest_wood 1495 2095", "at 1495 2096", "look piece_chest", "use",
                "give Wood 100", "put Wood 50", "put Wood 50", "give Stone 80", "put Stone 50", "put Stone 30", "key Escape",
                "give FineWood 40", "give Bronze 20", "at 1502 2102", "look VillageBanner", "use");
            int fine = Count("FineWood"), bronze = Count("Bronze");
            // The chest is found by name prefix and by lying within 1 m (squared distance under 1)
            // of where it was built.
            Container chest = Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Single(c => c.name.StartsWith("piece_chest_wood")
                && (c.transform.position - new Vector3(1495f, 0f, 2095f)).sqrMagnitude < 1f);
            Assert.Equal(100, chest.GetInventory().CountItems("$item_wood"));
            string shown = Play.Do("click Upgrade");
            // Level 2 widens the area from 40 m to 55 m.
            Assert.Contains(b.VillageName + " is now a village. Area 55 m, up to 12 villagers", shown);
            Assert.Equal(2, b.Level);
            Assert.Equal(55f, b.Radius);
            // The upgrade takes exactly the 100 Wood and 80 Stone, so the chest ends empty of
            // both.
            Assert.Equal(0, chest.GetInventory().CountItems("$item_wood") + chest.GetInventory().CountItems("$item_stone"));
            Assert.Equal((fine - 40, bronze - 20), (Count("FineWood"), Count("Bronze")));
            Play.Do("key Escape", "wait 2");
            // The circle takes the new radius after a short wait.
            Assert.Equal(55f, b.transform.Find(VillageBanner.MarkerName).GetComponent<CircleProjector>().m_radius);
        }

        [Fact]
        public void ThePlayersPartComesBackWhenTheUpgradeDoesNotGoThrough()
        {
            // A banner whose owner is another machine: it takes the player's part first (routed calls).
            Banner(1800f, 2100f);
            VillageBanner b = VillageBanner.FindAt(new Vector3(1800f, 0f, 2100f));
            // The share is the player's part of the cost, encoded as name and count pairs: 40
            // FineWood here.
            string share = VillageTiers.Encode(new[] { new System.Collections.Generic.KeyValuePair<string, int>("FineWood", 40) });
            Play.Do("give FineWood 40");
            int fine = Count("FineWood");
            // HandleFrom delivers the take call as if routed from another peer, so the player's 40
            // FineWood leave the inventory at once.
            ZRoutedRpc.instance.HandleFrom(2000777L, VillageLevels.RpcTake, b.Id, share);
            Assert.Equal(fine - 40, Count("FineWood"));
            // The owner refuses (the chests were emptied meanwhile): the part comes back, once.
            string back = Play.Capture(() => ZRoutedRpc.instance.HandleFrom(2000777L, VillageLevels.RpcGive, b.Id, share, b.Position));
            Assert.Contains("The upgrade's items are back with you.", back);
            Assert.Equal(fine, Count("FineWood"));
            // After 25 s nothing more arrives, so the part was returned only once and the timer
            // did not add a second copy.
            Play.Do("wait 25");
            Assert.Equal(fine, Count("FineWood"));

            // No answer at all: the player's own timer gives it back.
            ZRoutedRpc.instance.HandleFrom(2000777L, VillageLevels.RpcTake, b.Id, share);
            Assert.Equal(fine - 40, Count("FineWood"));
            // The timer has not run out after 15 s.
            Play.Do("wait 15");
            Assert.Equal(fine - 40, Count("FineWood"));
            // By 25 s the timer has returned the part.
            Play.Do("wait 10");
            Assert.Equal(fine, Count("FineWood"));
        }

        /// <summary>
        /// Collects every camp ZDO in the world.
        /// </summary>
        private static System.Collections.Generic.List<ZDO> Camps()
        {
            var all = new System.Collections.Generic.List<ZDO>();
            int i = 0;
            // The iterative call returns false until it has gone through all of them, with i
            // carrying its position between calls.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("MELVINEX_VillageCamp", all, ref i)) { }
            return all;
        }

        [Fact]
        public void OnlyPlayersBreakTheBannerAndANewBannerTakesBackTheWaitingVillage()
        {
            VillageBanner b = Play.Village(2100f, 2100f);
            // One recruit arrives, and the rally point is set at 2105 2105 before the player steps
            // back to the banner.
            Play.Do("wait 25", "give MELVINEX_RecruitContract", "look VillageBanner", "useitem MELVINEX_RecruitContract", "wait 30",
                "at 2105 2105", "melvinex_village rally", "at 2102 2102");
            string id = b.Id, name = b.VillageName, villager = VillageHome.Load(b).Single().Name;
            WearNTear wall = b.GetComponent<WearNTear>();

            // A villager's blow and a blow from nobody leave it whole; the player's does not.
            VillagerBody body = VillagerBody.All.Single(x => x.VillagerName == villager);
            // A hit with a villager as attacker, then one with no attacker at all, each leave the
            // banner at full health.
            wall.Damage(new HitData { m_attacker = body.GetComponent<Character>().GetZDOID(), m_damage = new DamageTypes { m_slash = 50f } });
            wall.Damage(new HitData { m_damage = new DamageTypes { m_fire = 50f } });
            Assert.Equal(1f, wall.GetHealthPercentage());
            // Only the player's hit lowers it.
            Assert.Contains("You hit it.", Play.Do("look VillageBanner", "hit"));
            Assert.True(wall.GetHealthPercentage() < 1f);

            string fell = "";
            // The player hits up to 60 times. b compares equal to null once Unity destroys the
            // banner.
            for (int n = 0; n < 60 && b != null; n++) fell += Play.Do("hit");
            Assert.True(b == null);
            Assert.Contains("[centre] " + name + "'s banner is down. Its villager stops work and waits for a new banner (within 150 m).", fell);
            // The fallen banner leaves one camp carrying the village's id and its villager list.
            ZDO camp = Assert.Single(Camps(), z => z.GetString("txcv_id", "") == id);
            Assert.Contains(villager, camp.GetString("txcv_villagers", ""));

            // Once the world list has dropped the old banner, a new one beside the camp adopts it.
            Play.Do("wait 11");
            // The new banner stands 3 m from the old spot, inside the 150 m the camp waits within.
            string again = Banner(2103f, 2100f);
            Assert.Contains("[centre] " + name + " has a banner again. Its villager goes back to work.", again);
            VillageBanner nb = VillageBanner.FindAt(new Vector3(2103f, 0f, 2100f));
            // The camp hands back the same id and name.
            Assert.Equal((id, name), (nb.Id, nb.VillageName));
            Assert.Equal(villager, VillageHome.Load(nb).Single().Name);
            // The rally point is carried over from the camp.
            Assert.Equal(new Vector3(2105f, 0f, 2105f), nb.Rally);
            // Once adopted, the camp is removed.
            Assert.DoesNotContain(Camps(), z => z.GetString("txcv_id", "") == id);
        }

        [Fact]
        public void NoticesReachThoseNearTheVillageAndAJoiningPlayerGetsTheList()
        {
            Banner(2400f, 2100f);
            VillageBanner b = VillageBanner.FindAt(new Vector3(2400f, 0f, 2100f));
            // The alarm shows a centre message to players near the village.
            Assert.Contains("[centre] The alarm bell rings in " + b.VillageName + "!", Play.Do("melvinex_village alarm"));
            Play.Do("melvinex_village alarm off");

            ZNetPeer bob = null;
            try
            {
                // connect adds a second player as a connected peer standing by the banner.
                Assert.Contains("Bob joined.", Play.Do("connect Bob 2405 2105"));
                bob = ZNet.instance.GetConnectedPeers().Single(x => x.m_playerName == "Bob");
                // Bob's game asks for the village list as it starts, and gets it.
                string list = Play.Capture(() => ZRoutedRpc.instance.HandleFrom(bob.m_uid, "TXCV_RequestVillages"));
                Assert.Contains("[net] Bob gets TXCV_Villages (a package of", list);

                // The player walks 100 m off; Bob, by the banner, asks it to grow: only he is told why it can't.
                Play.Do("at 2400 2200");
                // The upgrade call reaches the banner's view from the peer, with an empty
                // argument.
                string told = Play.Capture(() => b.GetComponent<ZNetView>().HandleRPC(bob.m_uid, VillageLevels.RpcUpgrade, new object[] { "" }));
                // The refusal goes only to the peer as a network notice, not as a centre message
                // for the local player: the village has 0 of the 4 villagers it needs.
                Assert.Contains("[net] Bob gets TXCV_Notice (" + b.VillageName + " can't grow yet. 0 of 4 villagers living here.", told);
                Assert.DoesNotContain("[centre]", told);
                // And the list again with everyone's, once a minute.
                Assert.Contains("[net] Bob gets TXCV_Villages (a package of", Play.Do("wait 61"));
            }
            finally
            {
                // The peer is removed even if an assert fails, so later tests see no extra player.
                if (bob != null) ZNet.instance.RemovePeer(bob);
            }
        }

        [Fact]
        public void WithASmallerMinimumDistanceABannerStillKeepsOutOfAnotherVillagesRoom()
        {
            Banner(2700f, 2100f);
            string name = VillageBanner.FindAt(new Vector3(2700f, 0f, 2100f)).VillageName;
            // Saved here for the finally block to restore.
            float min = VillageConfig.MinDistanceBetweenVillages.Value;
            try
            {
                VillageConfig.MinDistanceBetweenVillages.Value = 50f;
                // At 60 m apart, the 50 m minimum passes, but a hamlet still needs 80 m of room.
                Assert.Contains("Too close to " + name + " (60 m). A hamlet needs 80 m of room.", Banner(2700f, 2160f));
            }
            finally { VillageConfig.MinDistanceBetweenVillages.Value = min; }
        }
    }
}
