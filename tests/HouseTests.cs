using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MELVINEX.Village.Village;
using MELVINEX.Village.Villagers;
using UnityEngine;
using Xunit;
using static MELVINEX.Village.Tests.Play;

namespace MELVINEX.Village.Tests
{
    /// <summary>The rooms of village houses and the doors between them, on houses built in the start. Houses in z 18000..19900.</summary>
    public class HouseTests
    {
        /// <summary>A closed house of 4 m rooms in a row east from x (z-2..z+2, roofed at 2 m): a door in its west wall and one in each wall between two rooms, each at z+1.</summary>
        private static void House(float x, float z, int rooms)
        {
            var lines = new List<string> { "at " + F(x - 3) + " " + F(z) };
            for (int r = 0; r <= rooms; r++)
            {
                float a = x + 4 * r;
                lines.Add("build woodwall " + F(a) + " " + F(z - 1) + " 0 90");
                lines.Add((r < rooms ? "build wood_door " : "build woodwall ") + F(a) + " " + F(z + 1) + " 0 90");
                if (r == rooms) break;
                foreach (float dx in new[] { 1f, 3f })
                {
                    lines.Add("build woodwall " + F(a + dx) + " " + F(z - 2));
                    lines.Add("build woodwall " + F(a + dx) + " " + F(z + 2));
                    lines.Add("build wood_floor " + F(a + dx) + " " + F(z - 1) + " 2");
                    lines.Add("build wood_floor " + F(a + dx) + " " + F(z + 1) + " 2");
                }
            }
            Play.Do(lines.ToArray());
        }

        /// <summary>The side of the gate's plane p lies on (the sign along its Normal).</summary>
        private static int Side(VillagerHouses.Gate g, Vector3 p) => Vector3.Dot(p - g.Centre, g.Normal) >= 0f ? 1 : -1;

        [Fact]
        public void TheVillageHouseIsARoomWhoseDoorLeadsInAndOut()
        {
            VillageBanner b = Play.Village(0f, 18000f);
            Vector3 bed = VillageBeds.BedsIn(b).Single().Bed.transform.position;
            Vector3 yard = new Vector3(4f, 0f, 18001f);
            int room = VillagerHouses.Locate(VillageHome.SleepSpot(bed));
            Assert.NotEqual(0, room);
            Assert.Equal(0, VillagerHouses.Locate(yard));
            // The same id from another corner of the room, and again once the room is filled anew.
            Assert.Equal(room, VillagerHouses.Locate(new Vector3(11.5f, 0f, 17998.5f)));
            Play.Do("wait 31");
            Assert.Equal(room, VillagerHouses.Locate(VillageHome.SleepSpot(bed)));

            // In from the yard through the door, from the yard's side; out again from the other side.
            VillagerHouses.Gate inGate = VillagerHouses.NextGate(0, room, out int inSide);
            Assert.NotNull(inGate);
            Assert.Equal("wood_door(Clone)", inGate.Door.name);
            Assert.Equal((8, 18001), (Mathf.RoundToInt(inGate.Centre.x), Mathf.RoundToInt(inGate.Centre.z)));
            Assert.Equal(Side(inGate, yard), inSide);
            Assert.Same(inGate, VillagerHouses.NextGate(room, 0, out int outSide));
            Assert.Equal(-inSide, outSide);
            Assert.Null(VillagerHouses.NextGate(room, room, out _));
            // A step outside the open door is still the yard.
            Play.Do("at 6 18001", "look door", "use");
            Assert.True(VillagerDoors.IsOpen(inGate.Door));
            Assert.Equal(0, VillagerHouses.Locate(new Vector3(7.3f, 0f, 18001f)));
            Play.Do("use");

            Assert.True(VillagerHouses.NearDoor(new Vector3(7f, 0.5f, 18001f), 1.5f));
            Assert.False(VillagerHouses.NearDoor(yard, 2.5f));
        }

        [Fact]
        public void InAHouseOfTwoRoomsTheWayToTheFarRoomIsThroughTheOuterDoorThenTheInnerOne()
        {
            House(300f, 18000f, 2);
            int near = VillagerHouses.Locate(new Vector3(301f, 0f, 18000f));
            int far = VillagerHouses.Locate(new Vector3(305f, 0f, 18000f));
            Assert.NotEqual(0, near);
            Assert.NotEqual(0, far);
            Assert.NotEqual(near, far);

            VillagerHouses.Gate inner = VillagerHouses.NextGate(near, far, out int side);
            Assert.Equal(304, Mathf.RoundToInt(inner.Centre.x));
            Assert.Equal(Side(inner, new Vector3(301f, 0f, 18000f)), side);
            Assert.Same(inner, VillagerHouses.NextGate(far, near, out int back));
            Assert.Equal(-side, back);
            VillagerHouses.Gate outer = VillagerHouses.NextGate(0, far, out int fromYard);
            Assert.Equal(300, Mathf.RoundToInt(outer.Centre.x));
            Assert.Equal(Side(outer, new Vector3(296f, 0f, 18001f)), fromYard);
            Assert.Same(inner, VillagerHouses.NextGate(far, 0, out _));
        }

        [Fact]
        public void AtNightAVillagerWalksInThroughTheDoorToTheBed()
        {
            // A house with its door towards the banner, beyond the villagers' open spots (12 m at most), so their
            // way to the door never cuts through it (the stand-in's paths are straight lines and walls don't stop them).
            Play.Do("at 2 18402", "give Wood 10", "give LeatherScraps 4", "give Resin 2", "build MELVINEX_VillageBanner 0 18400");
            House(20f, 18400f, 1);
            Play.Do("give Wood 10", "build bed 22 18400", "at 22 18400", "look bed", "altuse", "at 2 18402");
            VillageBanner b = VillageBanner.FindAt(new Vector3(0f, 0f, 18400f));
            int room = VillagerHouses.Locate(VillageHome.SleepSpot(new Vector3(22f, 0f, 18400f)));
            VillagerHouses.Gate door = VillagerHouses.NextGate(0, room, out _);
            var before = VillagerBody.All.Where(x => x != null).ToList();
            Play.Do("melvinex_village arrive", "wait 25");
            VillagerBody body = VillagerBody.All.Last(x => x != null && x.VillageId == b.Id && !before.Contains(x));

            // From the day on: each step that takes them from the yard into the room crosses the door's plane within its opening.
            int entries = 0;
            Vector3 last = body.transform.position;
            for (int t = 0; t < 3000 && !(entries > 0 && body.Lying); t++)
            {
                Play.Do("wait 0.5");
                Vector3 now = body.transform.position;
                if (VillagerHouses.Locate(last) == 0 && VillagerHouses.Locate(now) == room)
                {
                    entries++;
                    float da = Vector3.Dot(last - door.Centre, door.Normal), dn = Vector3.Dot(now - door.Centre, door.Normal);
                    Assert.True(da * dn <= 0f, "went in at " + now + " from " + last + " without crossing the door's plane");
                    Vector3 hit = last + (now - last) * (da / (da - dn));
                    float along = Vector3.Dot(hit - door.Centre, Vector3.Cross(Vector3.up, door.Normal));
                    Assert.True(Mathf.Abs(along) < door.Width * 0.5f - 0.2f, "went in through the wall at " + hit);
                }
                last = now;
            }
            Assert.True(body.Lying && entries > 0 && body.DoorOpens > 0);
            Assert.Equal(room, VillagerHouses.Locate(body.transform.position));
        }
    }
}
