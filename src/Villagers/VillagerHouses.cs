using System.Collections.Generic;
using System.Linq;
using MELVINEX.Village.Core;
using MELVINEX.Village.Jobs;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    /// <summary>
    /// The rooms of village houses and the doors between them. A room is the roofed space around a
    /// point, found by flood-filling 1 m cells bounded by built walls and doors; its id comes from
    /// its smallest cell, 0 is outdoors. A gate is a door on a room's edge, with the room on each
    /// side. Rooms and gates are cached for Life seconds.
    /// </summary>
    internal static class VillagerHouses
    {
        public class Gate
        {
            public Door Door;
            public VillagerDoors.Route Route;
            public Vector3 Centre;
            public Vector3 Normal;
            public float Floor;
            public float Width;
            public int Front;
            public int Back;
        }

        private class Room
        {
            public int Id;
            public float Floor;
            public float Built;
            public List<long> Cells;
            public List<Door> Doors;
            public List<Opening> Openings;
        }

        private struct Opening
        {
            public Door Door;
            public Vector3 Centre;
            public Vector3 Normal;
            public float Half;
        }

        private const float Life = 30f;
        // Walls are probed at chest height, above beds, benches and tables.
        private const float WallHeight = 1.2f;
        // A step out under the sky also needs a clear line low down, so a window is no way out.
        private const float LowHeight = 0.4f;
        private const float RoofReach = 12f;
        private const int MaxCells = 600;
        // A roof gap of up to this many cells (a smoke hole) still belongs to the room.
        private const int MaxOpen = 3;
        private const float Reach = 30f;

        private static readonly int[] Dx = { 1, -1, 0, 0 };
        private static readonly int[] Dz = { 0, 0, 1, -1 };

        private static readonly Dictionary<int, Room> Rooms = new Dictionary<int, Room>();
        private static readonly Dictionary<long, List<Room>> ByCell = new Dictionary<long, List<Room>>();
        private static readonly Dictionary<long, float> Outside = new Dictionary<long, float>();
        private static readonly Dictionary<Door, KeyValuePair<float, Gate>> Gates =
            new Dictionary<Door, KeyValuePair<float, Gate>>();
        private static ZNetScene _scene;
        private static int _mask;
        private static int _floorMask;

        /// <summary>The id of the house room that holds p; 0 outdoors.</summary>
        public static int Locate(Vector3 p)
        {
            Fresh();
            int ix = Mathf.FloorToInt(p.x), iz = Mathf.FloorToInt(p.z);
            long outKey = Key3(ix, Mathf.FloorToInt(p.y), iz);
            if (Outside.TryGetValue(outKey, out float at) && Time.time - at < Life && Time.time >= at)
            {
                return 0;
            }

            Room room = Cached(p, ix, iz);
            if (room == null && Roofed(p + Vector3.up * WallHeight))
            {
                room = Fill(p, ix, iz);
            }

            if (room == null)
            {
                Outside[outKey] = Time.time;
                return 0;
            }

            return room.Id;
        }

        /// <summary>The first door on the way from one room to another (either may be 0, outdoors),
        /// or null when no door is crossed. side is the sign of fromRoom's side along the gate's
        /// Normal.</summary>
        public static Gate NextGate(int fromRoom, int toRoom, out int side)
        {
            side = 1;
            if (fromRoom == toRoom)
            {
                return null;
            }

            // Outdoors has no list of doors, so a way in from outdoors is searched from the far
            // end, and its last gate is the first one from outdoors.
            bool back = fromRoom == 0;
            int start = back ? toRoom : fromRoom;
            Dictionary<int, Gate> first = new Dictionary<int, Gate> { { start, null } };
            Dictionary<int, Gate> last = new Dictionary<int, Gate>();
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int r = queue.Dequeue();
                if (r == 0 || !Rooms.TryGetValue(r, out Room room))
                {
                    continue;
                }

                foreach (Door d in room.Doors)
                {
                    if (d == null)
                    {
                        continue;
                    }

                    Gate g = GateFor(d);
                    int other = g.Front == r ? g.Back : g.Back == r ? g.Front : r;
                    if (other == r || first.ContainsKey(other))
                    {
                        continue;
                    }

                    first[other] = first[r] ?? g;
                    last[other] = g;
                    queue.Enqueue(other);
                }
            }

            Gate gate;
            if (back)
            {
                last.TryGetValue(0, out gate);
            }
            else if (!first.TryGetValue(toRoom, out gate))
            {
                // The target is in another house: go out first.
                first.TryGetValue(0, out gate);
            }

            if (gate == null)
            {
                return null;
            }

            side = gate.Front == fromRoom ? 1 : -1;
            return gate;
        }

        /// <summary>The next waypoint inside a room. Rooms keep no inner layout, so this always says
        /// walk straight.</summary>
        public static bool NextStep(int room, Vector3 from, Vector3 to, out Vector3 step)
        {
            step = to;
            return false;
        }

        /// <summary>True when a door lies within radius of p.</summary>
        public static bool NearDoor(Vector3 p, float radius)
        {
            foreach (Collider c in Physics.OverlapSphere(p, radius))
            {
                if (c != null && c.GetComponentInParent<Door>() != null)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Fresh()
        {
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "piece");
                _floorMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            }

            // Statics outlive worlds, so a new scene starts over. Past their size limit the caches
            // are dropped wholesale, which also drops destroyed doors.
            if (_scene != ZNetScene.instance || Rooms.Count > 500 || Gates.Count > 500)
            {
                _scene = ZNetScene.instance;
                Rooms.Clear();
                ByCell.Clear();
                Outside.Clear();
                Gates.Clear();
            }

            if (Outside.Count > 5000)
            {
                Outside.Clear();
            }
        }

        /// <summary>StaticSweep's pass: a reset empties the caches; otherwise gates of doors gone are dropped.</summary>
        internal static void Sweep(bool reset)
        {
            if (reset)
            {
                Rooms.Clear();
                ByCell.Clear();
                Outside.Clear();
                Gates.Clear();
                return;
            }
            foreach (Door d in Gates.Keys.Where(d => d == null).ToList()) Gates.Remove(d);
        }

        /// <summary>A fresh cached room holding p: the room of the nearest cell around p whose centre p
        /// can see, not through a doorway, so a point just outside a wall or an open door is not taken
        /// for the room behind it.</summary>
        private static Room Cached(Vector3 p, int ix, int iz)
        {
            Room best = null;
            float bestDist = float.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    long k = Key(ix + dx, iz + dz);
                    if (!ByCell.TryGetValue(k, out List<Room> list))
                    {
                        continue;
                    }

                    foreach (Room r in list)
                    {
                        if (p.y < r.Floor - 0.8f || p.y > r.Floor + 1.5f || Time.time - r.Built >= Life || Time.time < r.Built)
                        {
                            continue;
                        }

                        Vector3 c = Centre(k, r.Floor + WallHeight);
                        float dist = VillageRules.DistanceXZ(p.x, p.z, c.x, c.z);
                        if (dist < bestDist && !Wall(new Vector3(p.x, c.y, p.z), c) && DoorBetween(r.Openings, p, c) == null)
                        {
                            best = r;
                            bestDist = dist;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>Flood-fills the roofed cells around p, walled in by built pieces and doors. Null
        /// when the space is open to the sky or too big to be a room.</summary>
        private static Room Fill(Vector3 p, int ix, int iz)
        {
            float floor = FloorAt(p + Vector3.up * 0.3f, p.y);
            float y = floor + WallHeight;
            Vector3 eye = new Vector3(p.x, y, p.z);
            // The fill starts from the nearest cell centre p can see.
            long start = 0;
            float bestDist = float.MaxValue;
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    long k = Key(ix + dx, iz + dz);
                    Vector3 c = Centre(k, y);
                    float dist = VillageRules.DistanceXZ(p.x, p.z, c.x, c.z);
                    if (dist < bestDist && !Wall(eye, c))
                    {
                        start = k;
                        bestDist = dist;
                    }
                }
            }

            if (bestDist == float.MaxValue)
            {
                return null;
            }

            List<Opening> openings = new List<Opening>();
            foreach (Door d in SceneCache.All<Door>(10f))
            {
                if (d == null)
                {
                    continue;
                }

                Vector3 dp = d.transform.position;
                if (dp.y < floor - 0.5f || dp.y > floor + 2.5f || VillageRules.DistanceXZ(dp.x, dp.z, p.x, p.z) > Reach)
                {
                    continue;
                }

                VillagerDoors.Measure(d, out Vector3 centre, out Vector3 normal, out float width);
                openings.Add(new Opening { Door = d, Centre = centre, Normal = normal, Half = width * 0.5f + 0.5f });
            }

            // Each cell keeps how many steps it lies under the sky, 0 when roofed.
            Dictionary<long, int> seen = new Dictionary<long, int> { { start, Roofed(Centre(start, y)) ? 0 : 1 } };
            Queue<long> queue = new Queue<long>();
            queue.Enqueue(start);
            List<Door> doors = new List<Door>();
            Vector3 low = Vector3.up * (LowHeight - WallHeight);
            while (queue.Count > 0)
            {
                long k = queue.Dequeue();
                Vector3 a = Centre(k, y);
                for (int i = 0; i < 4; i++)
                {
                    long n = Key(X(k) + Dx[i], Z(k) + Dz[i]);
                    if (seen.ContainsKey(n))
                    {
                        continue;
                    }

                    Vector3 b = Centre(n, y);
                    Door door = DoorBetween(openings, a, b);
                    if (door != null)
                    {
                        // Doors that need a key item bound the room but are never a way through.
                        if (door.m_keyItem == null && !doors.Contains(door))
                        {
                            doors.Add(door);
                        }

                        continue;
                    }

                    if (Wall(a, b))
                    {
                        continue;
                    }

                    int open = 0;
                    if (!Roofed(b))
                    {
                        if (Wall(a + low, b + low))
                        {
                            continue;
                        }

                        open = seen[k] + 1;
                        if (open > MaxOpen)
                        {
                            return null;
                        }
                    }

                    seen[n] = open;
                    if (seen.Count > MaxCells)
                    {
                        return null;
                    }

                    queue.Enqueue(n);
                }
            }

            // The id comes from the smallest cell and the floor under it, so the same room gets the
            // same id whenever it is filled again, from wherever.
            long min = start;
            foreach (long k in seen.Keys)
            {
                if (X(k) < X(min) || (X(k) == X(min) && Z(k) < Z(min)))
                {
                    min = k;
                }
            }

            int band = Mathf.RoundToInt(FloorAt(Centre(min, y), floor));
            int id = unchecked(X(min) * 73856093 ^ Z(min) * 19349663 ^ band * 83492791);
            if (id == 0)
            {
                id = 1;
            }

            Room room = new Room { Id = id, Floor = floor, Built = Time.time, Cells = new List<long>(seen.Keys), Doors = doors, Openings = openings };
            if (Rooms.TryGetValue(id, out Room old))
            {
                Drop(old);
            }

            Rooms[id] = room;
            foreach (long k in room.Cells)
            {
                if (!ByCell.TryGetValue(k, out List<Room> list))
                {
                    ByCell[k] = list = new List<Room>();
                }

                list.Add(room);
            }

            return room;
        }

        private static void Drop(Room room)
        {
            foreach (long k in room.Cells)
            {
                if (ByCell.TryGetValue(k, out List<Room> list) && list.Remove(room) && list.Count == 0)
                {
                    ByCell.Remove(k);
                }
            }
        }

        private static Gate GateFor(Door d)
        {
            if (Gates.TryGetValue(d, out KeyValuePair<float, Gate> known) && Time.time - known.Key < Life && Time.time >= known.Key)
            {
                return known.Value;
            }

            VillagerDoors.Measure(d, out Vector3 centre, out Vector3 normal, out float width);
            Gate g = new Gate
            {
                Door = d,
                Route = new VillagerDoors.Route { Door = d, Centre = centre, Normal = normal, CheckedAt = Time.time },
                Centre = centre,
                Normal = normal,
                Floor = VillagerDoors.FloorOf(d),
                Width = width,
            };
            // Each side is looked up 1.1 m off the door, where a crossing's near point lies.
            g.Front = Locate(centre + normal * 1.1f);
            g.Back = Locate(centre - normal * 1.1f);
            Gates[d] = new KeyValuePair<float, Gate>(Time.time, g);
            return g;
        }

        /// <summary>The door whose opening the step from a to b crosses, or null.</summary>
        private static Door DoorBetween(List<Opening> openings, Vector3 a, Vector3 b)
        {
            foreach (Opening o in openings)
            {
                float da = Vector3.Dot(new Vector3(a.x - o.Centre.x, 0f, a.z - o.Centre.z), o.Normal);
                float db = Vector3.Dot(new Vector3(b.x - o.Centre.x, 0f, b.z - o.Centre.z), o.Normal);
                if ((da >= 0f) == (db >= 0f))
                {
                    continue;
                }

                Vector3 hit = a + (b - a) * (da / (da - db));
                Vector3 along = Vector3.Cross(Vector3.up, o.Normal);
                if (Mathf.Abs(Vector3.Dot(new Vector3(hit.x - o.Centre.x, 0f, hit.z - o.Centre.z), along)) <= o.Half)
                {
                    return o.Door;
                }
            }

            return null;
        }

        private static bool Wall(Vector3 a, Vector3 b)
        {
            return Physics.Linecast(a, b, _mask, QueryTriggerInteraction.Ignore);
        }

        private static bool Roofed(Vector3 p)
        {
            return Physics.Raycast(p, Vector3.up, RoofReach, _mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>The first surface under top, or fallback when there is none within 2.5 m.</summary>
        private static float FloorAt(Vector3 top, float fallback)
        {
            return Physics.Raycast(top, Vector3.down, out RaycastHit hit, 2.5f, _floorMask, QueryTriggerInteraction.Ignore)
                ? hit.point.y : fallback;
        }

        private static Vector3 Centre(long k, float y)
        {
            return new Vector3(X(k) + 0.5f, y, Z(k) + 0.5f);
        }

        private static long Key(int x, int z)
        {
            return ((long)x << 32) | (uint)z;
        }

        private static int X(long k)
        {
            return (int)(k >> 32);
        }

        private static int Z(long k)
        {
            return unchecked((int)k);
        }

        private static long Key3(int x, int y, int z)
        {
            return ((long)(x & 0xFFFFFF) << 40) | ((long)(y & 0xFFFF) << 24) | (long)(z & 0xFFFFFF);
        }
    }
}
