/*
 * Checks, one per test, that village parts that must work together do so when the world runs. The
 * parts are a child's talents read from the family value, a new banner taking a fallen one's rally
 * point and crops, each pantry keeping its own fishing amount, and field markers that switch
 * between field and forest and hold named lumberjack zones.
 */
using System.Linq;
using MELVINEX.Village.Farming;
using MELVINEX.Village.Forestry;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;

namespace MELVINEX.Village.Tests
{
    /// <summary>Parts that compiled but did not meet at run time, each through the start.</summary>
    public class MendTests
    {
        private static VillagerBody Arrive(Village.VillageBanner b)
        {
            // The wait lets the village settle. arrive brings one villager, and 5 s more let its
            // body appear.
            Play.Do("wait 25", "melvinex_village arrive", "wait 5");
            return VillagerBody.All.First(x => x != null && x.VillageId == b.Id);
        }

        [Fact]
        public void AChildKeepsEveryTalent()
        {
            var body = Arrive(Play.Village(0f, 16000f));
            // Talents reads the part of the family value after its first two fields, with both
            // talents kept.
            body.Zdo.Set(VillagerBody.KeyFamily, "1;0;Woodcutting=1.5;Fishing=1.5");
            Assert.Equal("Woodcutting=1.5;Fishing=1.5", body.Talents);
        }

        [Fact]
        public void ANewBannerAdoptsTheRallyPointAndCropsOfTheFallenOne()
        {
            var b = Play.Village(200f, 16000f);
            Arrive(b);
            var rally = new Vector3(205f, 0f, 16005f);
            b.RequestRally(rally);
            b.Zdo.Set(Farm.KeyCrops, "Carrot,Turnip");
            // Damage this large, from the player, brings the banner down in one hit. Hits without
            // a player attacker are ignored.
            var hit = new HitData { m_damage = new DamageTypes { m_blunt = 100000f }, m_attacker = Play.World.Player.GetZDOID() };
            b.GetComponent<WearNTear>().Damage(hit);
            // The wait lets the banner be removed before the lookup.
            Play.Do("wait 15");
            Assert.Null(Village.VillageBanner.FindAt(new Vector3(200f, 0f, 16000f)));

            // A new banner on the same spot takes back what the fallen one held.
            Play.Do("give Wood 10", "give LeatherScraps 4", "give Resin 2", "build MELVINEX_VillageBanner 200 16000", "wait 5");
            var again = Village.VillageBanner.FindAt(new Vector3(200f, 0f, 16000f));
            Assert.Equal(rally, again.Rally);
            Assert.Equal("Carrot,Turnip", again.Zdo.GetString(Farm.KeyCrops, ""));
        }

        [Fact]
        public void TheFishingPageSendsEachPantryItsOwnKeepAmount()
        {
            var a = Play.Village(600f, 16000f);
            // Village a keeps 7 fish, set directly on its pantry.
            a.Pantry.RequestFish(Core.FishMode.Keep, 7);
            Play.Do("look Banner", "use", "click WORK", "click Fishing", "key Escape");
            var b = Play.Village(800f, 16000f);
            Play.Do("look Banner", "use", "click WORK", "click Fishing", "click Always fish", "wait 1", "key Escape");
            Assert.Equal(Core.FishMode.Always, b.Pantry.FishMode);
            // Village b's keep amount is 20, not a's 7, so each pantry is sent its own number.
            Assert.Equal(20, b.Pantry.FishKeep);
        }

        [Fact]
        public void AltUseTurnsAMarkerIntoAFieldAndLumberjacksKeepToTheirNamedZones()
        {
            var b = Play.Village(400f, 16000f);
            Play.Do("build " + FieldMarker.PrefabName + " 400 16020", "build " + FieldMarker.PrefabName + " 420 16020", "at 400 16019", "look " + FieldMarker.PrefabName);
            var zones = FieldMarker.All.Where(f => f != null && f.Village == b).OrderBy(f => f.Position.x).ToList();
            Assert.Equal(2, zones.Count);
            // Assigning the second zone to "jack" makes it his only zone, while "other" has none.
            zones[1].RequestWorker("jack", true);
            Assert.Equal(new[] { zones[1] }, LumberjackJob.ZonesOf(b, "jack"));
            Assert.Empty(LumberjackJob.ZonesOf(b, "other"));

            Assert.Contains("Make it a field", Play.Do("look " + FieldMarker.PrefabName));
            // Alt-use turns the first zone, the one in view, into a field.
            Play.Do("altuse");
            Assert.False(zones[0].IsForest);
            Assert.Contains("Make it a forest", Play.Do("look " + FieldMarker.PrefabName));
        }
    }
}
