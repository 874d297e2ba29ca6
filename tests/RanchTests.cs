using System.Globalization;
using System.Linq;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The animal keeper's pasture, on a village in the band z 30000..31900.</summary>
    public class RanchTests
    {
        [Fact]
        public void KeeperCullsTheBoarsBeyondTheBestPairAndStoresWhatTheyDrop()
        {
            const float z = 30000f;
            Villager(0f, z, "Animal keeper");
            Play.Do("build piece_chest_wood 4 " + F(z + 8));
            // A 12 m pen west of the banner, its gate in the middle of the south side, made a boar pasture in the Book.
            Play.Do("at -16 " + F(z + 8), "build wood_gate -16 " + F(z + 10));
            foreach (float x in new[] { -21f, -19f, -13f, -11f }) Play.Do("build woodwall " + F(x) + " " + F(z + 10));
            foreach (float x in new[] { -21f, -19f, -17f, -15f, -13f, -11f }) Play.Do("build woodwall " + F(x) + " " + F(z + 22));
            foreach (float x in new[] { -22f, -10f })
                foreach (float dz in new[] { 11f, 13f, 15f, 17f, 19f, 21f }) Play.Do("build woodwall " + F(x) + " " + F(z + dz) + " 0 90");
            Assert.Contains("culls the other adults", Play.Do("look gate", "altuse", "click Change", "click Boar", "screen", "key Escape"));
            // Three boars in the middle of the pen, tamed: one more than the breeding pair. They appear 2 m
            // ahead of the player, who faces east from the last wall, and wander within 4 m of where they
            // appeared, so they stay in the pen the keeper counts (walls do not hold them here).
            Play.Do("at -18 " + F(z + 16), "spawn Boar", "spawn Boar", "spawn Boar", "tame", "at 2 " + F(z + 2));
            Assert.Equal(3, Boars(z, 1f));

            Morning();
            var chest = Chest(4f, z + 8).GetInventory();
            for (int i = 0; i < 8 && (Count(chest, "RawMeat") == 0 || Count(chest, "LeatherScraps") == 0); i++) Play.Do("wait 60");
            Assert.Equal(2, Boars(z));
            // What it left, meat and leather, is picked up in the pasture and stored.
            Assert.InRange(Count(chest, "RawMeat"), 1, 2);
            Assert.InRange(Count(chest, "LeatherScraps"), 1, 2);
        }

        /// <summary>The tamed boars alive within the given distance of the pen's middle.</summary>
        private static int Boars(float z, float within = 40f) =>
            Character.GetAllCharacters().Count(c => !c.IsDead() && c.IsTamed() && c.name.StartsWith("Boar") && Vector3.Distance(c.transform.position, new Vector3(-16f, 0f, z + 16)) < within);
    }
}
