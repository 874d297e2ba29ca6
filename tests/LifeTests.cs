using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Example;
using MELVINEX.Village.Core;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>Villager life, played in the start: beds, meals, mood and talk, family and age, harm, and the villager itself. Villages in z 4000..5900.</summary>
    public class LifeTests
    {
        /// <summary>A villager arrives (the admin word) and has walked into the village.</summary>
        private static VillagerBody Arrive(VillageBanner b)
        {
            var before = VillagerBody.All.Where(x => x != null).ToList();
            Play.Do("melvinex_village arrive", "wait 25");
            return VillagerBody.All.Last(x => x != null && x.VillageId == b.Id && !before.Contains(x));
        }

        /// <summary>Play.Village, with a second bed marked in the house, east of the first.</summary>
        private static VillageBanner TwoBeds(float x, float z)
        {
            VillageBanner b = Play.Village(x, z);
            Play.Do("give Wood 10", "build bed " + F(x + 11.3f) + " " + F(z), "at " + F(x + 11.3f) + " " + F(z), "look bed", "altuse", "at " + F(x + 2) + " " + F(z + 2));
            return b;
        }

        private static VillagerRecord Rec(VillageBanner b, string id) => VillageHome.Load(b).First(v => v.Id == id);

        /// <summary>Lets game time pass, ten seconds at a time, until the thing is so (or the time is up); what the game showed.</summary>
        private static string Until(Func<bool> done, float seconds)
        {
            var shown = new System.Text.StringBuilder();
            for (float t = 0f; t < seconds && !done(); t += 10f) shown.Append(Play.Do("wait 10"));
            return shown.ToString();
        }

        private static int Count(Container c, string prefab) =>
            c.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        // ---- 1. beds ----

        [Fact]
        public void MarkedBedIsGivenSleptInAtNightPickedAndTakenAwayWhenUnmarked()
        {
            VillageBanner b = TwoBeds(0f, 4000f);
            Assert.Contains("Free villager bed", Play.Do("at 11.3 4000", "look bed"));
            Assert.Contains("Ready for a villager", Play.Do("look bed"));
            VillagerBody body = Arrive(b);
            string first = Rec(b, body.VillagerId).BedId;
            Assert.NotEqual("", first);

            // Night: they go to the bed and lie in it; in the morning they are up.
            // Day, and up from any earlier night (the wake-up can trail the end of bed time by a tick).
            Until(() => !VillageHome.BedTime && !body.Lying, 1300f);
            Until(() => body.Lying, 1300f);
            Assert.True(body.Lying);
            Play.Do("wait 3");
            string asleep = Near(body);
            Assert.True(asleep.Contains("Asleep in bed"), asleep);
            Until(() => !body.Lying, 1300f);
            Assert.False(body.Lying);

            // Use on the other bed picks its sleeper; the hover then names them.
            string other = VillageHome.IdOf(VillageBeds.BedsIn(b).Select(x => x.Bed).First(x => VillageHome.IdOf(x) != first));
            Vector3 at = VillageBeds.BedsIn(b).Select(x => x.Bed).First(x => VillageHome.IdOf(x) == other).transform.position;
            Play.Do("at " + F(at.x) + " " + F(at.z), "look bed", "use");
            Assert.Contains("Free villager bed", Example.World.Screen());
            Assert.Contains(body.VillagerName, Example.World.Screen());
            Assert.Contains("sleeps here now", Play.Do("click Sleeps here", "wait 3"));
            Assert.Equal(other, Rec(b, body.VillagerId).BedId);
            Assert.Contains(body.VillagerName + "'s bed", Play.Do("look bed"));

            // Unmarked, it is taken away (and the free one is given instead).
            Assert.Contains("No longer a villager bed", Play.Do("altuse", "wait 5"));
            Assert.Contains("Not a villager bed", Play.Do("look bed"));
            Assert.Equal(first, Rec(b, body.VillagerId).BedId);
        }

        [Fact]
        public void BedHoverSaysWhyItIsNotReady()
        {
            Play.Village(300f, 4000f);
            string Mark(float x, float z) => Play.Do("give Wood 10", "build bed " + F(x) + " " + F(z), "at " + F(x) + " " + F(z), "look bed", "altuse", "look bed");
            Assert.Contains("Needs a roof", Mark(290f, 4000f));
            Assert.Contains("Too exposed (close the walls)", Play.Do("build wood_floor 290 4010 2") + Mark(290f, 4010f));
            Assert.Contains("A player's bed", Play.Do("give Wood 10", "build bed 290 4020", "at 290 4020", "look bed", "use", "look bed"));
            Assert.Contains("sleeps here. A villager needs a free bed", Play.Do("altuse"));
            VillageConfig.BedsNeedFire.Value = true;
            try { Assert.Contains("Needs a fire nearby", Play.Do("at 310 4000", "wait 25", "look bed")); }
            finally { VillageConfig.BedsNeedFire.Value = false; Play.Do("wait 25"); }
        }

        // ---- 2. meals ----

        [Fact]
        public void VillagersEatFromThePantryAndWhileNobodyIsNear()
        {
            VillageBanner b = Play.Village(0f, 4200f);
            // In the morning, so the newcomer is up, hungry, and comes to a meal.
            Morning();
            VillagerBody body = Arrive(b);
            Assert.Contains("Hungry", Near(body));
            Container pantry = b.GetComponentInChildren<Food.Pantry>().Container;
            Play.Do("give CookedMeat 10", "at 1 4202", "look pantry", "use", "put CookedMeat 10", "at 2 4210");
            Until(() => body.Meal.Level != FedLevel.Hungry, 600f);
            Assert.NotEqual(FedLevel.Hungry, body.Meal.Level);
            Assert.DoesNotContain("Hungry", Near(body));
            int left = Count(pantry, "CookedMeat");
            Assert.True(left < 10);

            // Away for a day and back: the meals missed are taken from the pantry.
            string id = b.Id;
            Play.Do("at -600 4200", "wait 1300", "at 2 4210");
            string back = Play.Do("wait 40");
            Assert.Contains("While nobody was near", back);
            b = VillageBanner.ById(id);
            Assert.True(Count(b.GetComponentInChildren<Food.Pantry>().Container, "CookedMeat") < left);
        }

        // ---- 3. mood and talk ----

        [Fact]
        public void MoodHasItsReasonsAndTalkAndGiftsChangeIt()
        {
            VillageBanner b = TwoBeds(0f, 4400f);
            VillagerBody a = Arrive(b), c = Arrive(b);
            // Fed, and with a fire at the edge of the village to sit at together in the evening, they have time for a talk.
            Play.Do("give CookedMeat 10", "at 1 4402", "look pantry", "use", "put CookedMeat 10", "at 2 4410", "build fire_pit 0 4435");
            Until(() => Rec(b, a.VillagerId).Memories.Contains("A good talk"), 1300f);
            Assert.Contains("A good talk with " + c.VillagerName.Split(' ')[0], Rec(b, a.VillagerId).Memories);

            // A gift into their pack: glad of it once the pack is closed, and remembered.
            Assert.Contains("is glad of it", IntoPack(a, "CookedMeat", 2) + Play.Do("at -25 4400", "wait 3"));
            Until(() => Rec(b, a.VillagerId).Memories.Contains("Given things by"), 60f);
            Assert.Contains("Given things by", Rec(b, a.VillagerId).Memories);

            // The card's mood, with its reasons.
            Near(a);
            Play.Do("altuse", "click Mood");
            List<string> screen = Example.World.Screen();
            Assert.Contains(a.VillagerName + "'s mood", screen);
            Assert.Contains("Given things by Player", screen);
            Play.Do("key Escape");

            // Monsters in the village: everyone at home is shaken by the raid. The player is in god mode meanwhile, and after
            // as before.
            bool god = Play.World.Player.InGodMode();
            if (!god) Play.Do("god");
            Play.Do("at 5 4395", "spawn Skeleton 3", "wait 5");
            for (int k = 0; k < 15 && !b.Alarm; k++) Play.Do("wait 1");
            foreach (Character sk in Character.GetAllCharacters().Where(x => x.m_name == "$enemy_skeleton").ToList()) ZNetScene.instance.Destroy(sk.gameObject);
            if (!god) Play.Do("god");
            Assert.Contains("Monsters attacked the village", Rec(b, c.VillagerId).Memories);
        }

        [Fact]
        public void MealsComeInTheirWindowsAndHungerSlowsWork()
        {
            double day = 1200;
            Assert.Equal("morning", FoodRules.MealWindow(0.3));
            Assert.Equal("", FoodRules.MealWindow(0.5));
            Assert.Equal("midday", FoodRules.MealWindow(0.5, glutton: true));
            Assert.True(FoodRules.MealDue(day * 10 + 0.3 * day, 0, day));
            // Eaten in this window already: not due again until the next one.
            Assert.False(FoodRules.MealDue(day * 10 + 0.31 * day, day * 10 + 0.3 * day, day));
            Assert.Equal(FedLevel.Hungry, FoodRules.Level(day * 12, day * 10, 40, day));
            Assert.Equal(FedLevel.WellFed, FoodRules.Level(day * 10 + 1, day * 10, 40, day));
            Assert.True(FoodRules.WorkSpeed(FedLevel.Hungry, 0) < FoodRules.WorkSpeed(FedLevel.Fed, 0));
            Assert.True(FoodRules.WorkSpeed(FedLevel.Fed, 0) < FoodRules.WorkSpeed(FedLevel.Fed, 60));
        }

        [Fact]
        public void StrikeStartsBelowTenAndEndsOnlyAtTwenty()
        {
            Assert.True(MoodRules.Striking(false, MoodRules.StrikeBelow - 1));
            Assert.False(MoodRules.Striking(false, MoodRules.StrikeBelow));
            Assert.True(MoodRules.Striking(true, MoodRules.StrikeEndsAt - 1));
            Assert.False(MoodRules.Striking(true, MoodRules.StrikeEndsAt));
        }

        [Fact]
        public void UnhappyVillagerStrikesAndTellsWhy()
        {
            VillageBanner b = Play.Village(300f, 4400f);
            VillagerBody body = Arrive(b);
            // No bed and no food for a day.
            Play.Do("at 310 4400", "look bed", "altuse", "at 302 4402");
            string shown = Until(() => Rec(b, body.VillagerId).Striking, 1500f);
            Assert.True(Rec(b, body.VillagerId).Striking);
            Assert.Contains(body.VillagerName + " is too unhappy to work", shown);
        }

        // ---- 4. family and age ----

        /// <summary>Changes the village's saved roster, as a save made later in their lives would have it.</summary>
        private static void Roster(VillageBanner b, Action<List<VillagerRecord>> change)
        {
            List<VillagerRecord> list = VillageHome.LoadWork(b);
            change(list);
            VillageHome.Save(b, list);
        }

        /// <summary>She (w) and he (m) have been courting for a little over two days, so they wed in the evening.</summary>
        private static void Courting(VillageBanner b, string w, string m) => Roster(b, l =>
        {
            VillagerRecord a = l.First(x => x.Id == w), c = l.First(x => x.Id == m);
            a.Female = true; c.Female = false;
            SocialRules.StartCourting(a, c, VillageHome.Now - 2.1 * VillageHome.DayLength);
        });

        private static bool Saga(VillageBanner b, string text) => VillageSaga.Of(b).Any(e => e.Text.Contains(text));

        [Fact]
        public void CourtingCoupleWedsHasAChildThatGrowsUpAndTheOldDieInTheirSleep()
        {
            VillageBanner b = TwoBeds(0f, 4800f);
            VillagerBody she = Arrive(b), he = Arrive(b);
            string w = she.VillagerId, m = he.VillagerId;
            double day = VillageHome.DayLength;

            // Courting for two days: they wed in the evening.
            Courting(b, w, m);
            Until(() => Rec(b, w).PartnerState == SocialRules.StateMarried, 1300f);
            Assert.True(SocialRules.Married(Rec(b, w), Rec(b, m)));
            Assert.True(Saga(b, " were married."));

            // Her time has come: a child is born, and in thirty days grows up.
            Roster(b, l => { VillagerRecord a = l.First(x => x.Id == w); a.DueAt = VillageHome.Now; a.PregnantBy = m; });
            string born = Until(() => VillageHome.Load(b).Any(x => x.MotherId == w), 60f);
            Assert.Matches("have a (son|daughter)|Twins!", born);
            VillagerRecord child = VillageHome.Load(b).First(x => x.MotherId == w);
            Assert.Equal(m, child.FatherId);
            Until(() => Rec(b, child.Id).Role == FamilyRules.ChildRole, 30f);
            Assert.Equal(FamilyRules.ChildRole, Rec(b, child.Id).Role);
            Roster(b, l => l.First(x => x.Id == child.Id).BornAt = VillageHome.Now - 30.1 * day);
            Assert.Contains(child.Name + " has grown up", Until(() => Rec(b, child.Id).Role != FamilyRules.ChildRole, 60f));

            // Past his years: with death of old age off he lives the night; on, he dies in his sleep.
            Roster(b, l => l.First(x => x.Id == m).AgeFrom = VillageHome.Now - 300 * day);
            VillageConfig.OldAgeDeath.Value = false;
            try
            {
                Until(() => he.Lying, 1300f);
                Play.Do("wait 30");
                Assert.True(Rec(b, m).IsAlive);
            }
            finally { VillageConfig.OldAgeDeath.Value = true; }
            // He dies at the next check while it is bed time and he is in bed; the night may be near its end by now, so the wait runs on into the next one.
            Assert.Contains("died peacefully in their sleep", Until(() => !Rec(b, m).IsAlive, 1300f));
            Assert.Contains("Mourning", Rec(b, w).Memories);
        }

        [Fact]
        public void WedCoupleInAFurnishedHouseHaveAChildOfTheirOwn()
        {
            // Two beds side by side in the house (TwoBeds' second, by the east wall, is lain in from outside it), and the
            // furnishings: bed, fire, table, chair, rug, banner and maypole make comfort 8.
            VillageBanner b = Play.Village(0f, 5100f);
            Play.Do("give Wood 10", "build bed 11 5100", "at 11 5100", "look bed", "altuse",
                "build fire_pit 8.8 5098.7", "build piece_table 8.8 5100.4", "build piece_chair 9.1 5101.5", "build rug_deer 10.5 5098.6 0 90",
                "build piece_banner01 12.6 5097", "build piece_maypole 15 5100",
                "give CookedMeat 20", "at 1 5102", "look pantry", "use", "put CookedMeat 20", "at 2 5110");
            VillagerBody she = Arrive(b), he = Arrive(b);
            string w = she.VillagerId, m = he.VillagerId;
            Courting(b, w, m);

            // Wed, they sleep at home; each morning a child may be started (15% a night, more when happy): 90 nights leave it to luck
            // less than once in a million runs. A plain house is said the first morning.
            string shown = "";
            for (int i = 0; i < 90 * 12 && !FamilyRules.IsPregnant(Rec(b, w)) && !shown.Contains("too plain"); i++) shown += Play.Do("wait 100");
            Assert.DoesNotContain("too plain", shown);
            Assert.Contains(she.VillagerName + " is pregnant", shown);
            Assert.Equal(m, Rec(b, w).PregnantBy);

            // Born three days on (growing up is the courting couple's test).
            Assert.Matches("have a (son|daughter)|Twins!", Until(() => VillageHome.Load(b).Any(x => x.MotherId == w), 4 * 1200f));
        }

        // ---- 5. harm ----

        [Fact]
        public void FallenVillagerRecoversInBedOrDiesWithPermadeathAndIsMourned()
        {
            VillageBanner b = TwoBeds(0f, 4600f);
            VillagerBody a = Arrive(b), c = Arrive(b);
            string aid = a.VillagerId, cid = c.VillagerId, cname = c.VillagerName;
            VillageConfig.InjuryDaysMultiplier.Value = 0.1f;
            try
            {
                string down = Play.Capture(() => a.Humanoid.Damage(new HitData { m_damage = new DamageTypes { m_blunt = 1000f } })) + Play.Do("wait 3");
                Assert.Contains(a.VillagerName + " is down, badly hurt. Going to bed to recover", down);
                Assert.Equal(VillagerState.Injured, Rec(b, aid).State);
                Assert.True(a.Downed);
                // Down, they take no more harm.
                float hp = a.Humanoid.GetHealth();
                a.Humanoid.Damage(new HitData { m_damage = new DamageTypes { m_blunt = 50f } });
                Assert.Equal(hp, a.Humanoid.GetHealth());
                // In bed for the days, then up.
                Until(() => Rec(b, aid).State == VillagerState.Home && !a.Downed, 600f);
                Assert.Equal(VillagerState.Home, Rec(b, aid).State);
                Assert.False(a.Downed);

                VillageConfig.Permadeath.Value = true;
                string died = Play.Capture(() => c.Humanoid.Damage(new HitData { m_damage = new DamageTypes { m_blunt = 1000f } })) + Play.Do("wait 3");
                Assert.Contains("has died", died);
                Assert.Equal(VillagerState.Dead, Rec(b, cid).State);
                Assert.True(c == null);
                Assert.Contains(cname.Split(' ')[0] + " died", Rec(b, aid).Memories);
            }
            finally
            {
                VillageConfig.InjuryDaysMultiplier.Value = 1f;
                VillageConfig.Permadeath.Value = false;
            }
        }

        [Fact]
        public void PlayersBlowIsRememberedByTheVillagerAndTheirFamily()
        {
            VillageBanner b = TwoBeds(600f, 5000f);
            VillagerBody a = Arrive(b), c = Arrive(b);
            Roster(b, l =>
            {
                VillagerRecord x = l.First(v => v.Id == a.VillagerId), y = l.First(v => v.Id == c.VillagerId);
                x.Female = true; y.Female = false;
                SocialRules.StartCourting(x, y, VillageHome.Now);
                SocialRules.Wed(x, y, VillageHome.Now);
            });
            // Struck with a sword: the villager remembers who did it, and so does the family.
            Play.Do("give SwordBronze", "equip SwordBronze");
            Near(a);
            Assert.Contains("You hit it", Play.Do("hit", "equip Hammer"));
            Until(() => Rec(b, a.VillagerId).Memories.Contains("Hit by"), 30f);
            Assert.Contains("Hit by Player", Rec(b, a.VillagerId).Memories);
            Assert.Contains("Player hit " + a.VillagerName.Split(' ')[0], Rec(b, c.VillagerId).Memories);
        }

        [Fact]
        public void HarmlessAnimalAndVillagerIgnoreEachOther()
        {
            VillageBanner b = Play.Village(300f, 4600f);
            VillagerBody body = Arrive(b);
            Vector3 p = body.transform.position - Play.World.Player.transform.forward * 2f;
            Play.Do("at " + F(p.x) + " " + F(p.z), "spawn Deer", "at 302 4640", "wait 10");
            Character deer = Character.GetAllCharacters().Last(x => x.m_name == "$enemy_deer");
            Assert.False(BaseAI.IsEnemy(deer, body.Humanoid));
            Assert.False(BaseAI.IsEnemy(body.Humanoid, deer));
            Assert.True(BaseAI.IsEnemy(deer, Play.World.Player));
            Assert.Null(body.AI.GetTargetCreature());
            Assert.Equal(deer.GetMaxHealth(), deer.GetHealth());
            ZNetScene.instance.Destroy(deer.gameObject);
        }

        // ---- 6. the villager ----

        [Fact]
        public void VillagerShowsPackBookAndRoleFollowsThroughPortalAndOntoAShipAndWalksHome()
        {
            VillageBanner b = Play.Village(300f, 4800f);
            VillagerBody body = Arrive(b);
            string id = body.VillagerId, name = body.VillagerName, village = b.VillageName;
            // The newcomer walks in from a random spot on the village edge; only once home can they follow.
            Until(() => Rec(b, id).State == VillagerState.Home, 120f);
            string hover = Near(body);
            Assert.Contains(name + ": <b>" + name + "</b>", hover);
            Assert.Contains("Health ", hover);
            Assert.Contains("Mood ", hover);

            // E: the pack; Shift+E: a greeting and the Book on their card.
            Play.Do("use");
            Assert.True(body.Pack.IsInUse());
            Play.Do("at 300 4830");
            Near(body);
            Assert.Contains("[say] " + name + ": ", Play.Do("altuse"));
            Assert.Contains(name, Example.World.Screen());

            // The role picker.
            Play.Do("click Caretaker", "click Farmer", "key Escape", "wait 3");
            Assert.Equal("farmer", Rec(b, id).Role);
            Assert.Contains("Farmer", Near(body));

            // Follow me: onto a ship and off it.
            Assert.Contains(name + " follows you", Play.Do("altuse", "click Follow", "key Escape"));
            string ship = Play.Do("at 320 4820", "wait 10", "build Karve 330 4830", "at 330 4831") + Until(() => body.Seat.Seated, 60f);
            Assert.Contains("[ship] " + name + " boarded", ship);
            Assert.Contains("[ship] " + name + " stepped off", Play.Do("at 345 4831", "wait 10"));

            // Through a portal (the game's teleport) far away, and sent home from there.
            Assert.Contains("goes through with Player", Play.Capture(() => Play.World.Player.TeleportTo(new Vector3(300f, 0f, 5450f), Quaternion.identity, true)) + Play.Do("wait 5"));
            VillagerBody there = VillagerBody.All.First(x => x != null && x.VillagerId == id);
            Assert.True(Vector3.Distance(there.transform.position, Play.World.Player.transform.position) < 15f);
            Near(there);
            Assert.Contains("is walking home to " + village, Play.Do("altuse", "click Go home"));
            Play.Do("at 302 4802", "wait 3");
            b = VillageBanner.FindAt(new Vector3(300f, 0f, 4800f));
            Assert.Equal(VillagerState.Travelling, Rec(b, id).State);
            Until(() => Rec(b, id).State == VillagerState.Home, 900f);
            Assert.Equal(VillagerState.Home, Rec(b, id).State);
            VillagerBody home = VillagerBody.All.First(x => x != null && x.VillagerId == id);
            Assert.True(Vector3.Distance(home.transform.position, b.Position) < 40f);
        }
    }
}