/*
 * Finds the house door that serves a bed or a point, caches what it learns about that door, and
 * opens, closes and reserves doors for villagers. RouteFor and RouteForPoint look up string keys
 * built from rounded positions and call Find on a miss. Find overlaps a sphere, skips keyed doors
 * and doors out of sight, and keeps the nearest one; Geometry then gives it a centre and a
 * horizontal wall normal. Lazily filled per-door dictionaries hold shapes, widths, floors, flip
 * flags and reservations, and Sweep clears every cache or passes the door-keyed ones to
 * StaticSweep.DropDead. Door state is read from the ZDO state int and changed through the
 * "UseDoor" RPC.
 */
using System.Collections.Generic;
using System.Globalization;
using MELVINEX.Village.Core;
using UnityEngine;

namespace MELVINEX.Village.Villagers
{
    internal static class VillagerDoors
    {
        /// <summary>
        /// A door and the vertical plane through it: Centre and Normal fix the plane, InsideSign is
        /// the side the bed or point lies on, and Inside and Outside sit 1.1 and 1.4 units off that
        /// plane on opposite sides. Door stays null when Find saw no usable door.
        /// </summary>
        public class Route
        {
            public Door Door;
            public Vector3 Centre;
            public Vector3 Normal;
            public Vector3 Inside;
            public Vector3 Outside;
            public Vector3 Spot;
            public int InsideSign;
            public float CheckedAt;

            /// <summary>
            /// Signed horizontal distance from the door plane, with height ignored. Example: Centre
            /// (0,0,0), Normal (1,0,0) and p (2,5,-3) give 2.
            /// </summary>
            public float Distance(Vector3 p)
            {
                return Vector3.Dot(new Vector3(p.x - Centre.x, 0f, p.z - Centre.z), Normal);
            }

            public int SideOf(Vector3 p)
            {
                // A point exactly on the plane counts as side +1.
                return Distance(p) >= 0f ? 1 : -1;
            }
        }

        /// <summary>
        /// Largest horizontal distance from Route.Spot that InHouse still accepts.
        /// </summary>
        public const float HouseReach = 12f;
        /// <summary>
        /// Radius of the overlap sphere in Find; Indoors also uses it as the lifetime in seconds of
        /// a cached answer.
        /// </summary>
        private const float SearchRadius = 10f;

        /// <summary>
        /// Bed routes keyed by Key, which is precise to a tenth of a unit; ByDoor maps back from
        /// door to route, and PointRoutes uses the coarser Cell key.
        /// </summary>
        private static readonly Dictionary<string, Route> Routes = new Dictionary<string, Route>();
        private static readonly Dictionary<Door, Route> ByDoor = new Dictionary<Door, Route>();
        private static readonly Dictionary<string, Route> PointRoutes = new Dictionary<string, Route>();
        /// <summary>
        /// Each value pairs the indoor result with the time it was measured.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<bool, float>> IndoorCache =
            new Dictionary<string, KeyValuePair<bool, float>>();
        /// <summary>
        /// Centre and normal per door, stored only when they were measured from the colliders of a
        /// shut door.
        /// </summary>
        private static readonly Dictionary<Door, KeyValuePair<Vector3, Vector3>> Shapes =
            new Dictionary<Door, KeyValuePair<Vector3, Vector3>>();
        private static readonly Dictionary<Door, float> Widths = new Dictionary<Door, float>();
        private static readonly Dictionary<Door, float> Floors = new Dictionary<Door, float>();
        private static readonly Dictionary<Door, bool> Flipped = new Dictionary<Door, bool>();
        /// <summary>
        /// Holder and expiry time of each door reservation.
        /// </summary>
        private static readonly Dictionary<Door, KeyValuePair<VillagerBody, float>> Reserved =
            new Dictionary<Door, KeyValuePair<VillagerBody, float>>();
        /// <summary>
        /// Layer mask for Blocked, filled on first use; 0 means not yet built.
        /// </summary>
        private static int _mask;

        private static string Key(Vector3 p)
        {
            // Rounds each axis to one decimal with the invariant culture, so the separator is
            // always a dot and nearby positions share an entry. Example: (1.04, 2, 3.26) gives
            // "1.0,2.0,3.3".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.0},{1:0.0},{2:0.0}", p.x, p.y, p.z);
        }

        public static Route RouteForDoor(Door d)
        {
            // Finds only routes stored by RouteFor, because RouteForPoint never writes to ByDoor.
            return d != null && ByDoor.TryGetValue(d, out var r) ? r : null;
        }

        public static Route RouteFor(Vector3 bed)
        {
            string key = Key(bed);
            // A cached route is reused for 20 seconds after CheckedAt; Find can backdate CheckedAt
            // so that a poorly measured route expires sooner.
            if (Routes.TryGetValue(key, out Route known) && Time.time - known.CheckedAt < 20f
                && (known.Door == null || known.Door))
            {
                return known;
            }

            // A route with no door is cached too, so a failed search is not repeated on every
            // call.
            Route r = Find(bed);
            Routes[key] = r;
            if (r.Door != null)
            {
                ByDoor[r.Door] = r;
            }

            return r;
        }

        private static string Cell(Vector3 p)
        {
            // Rounds to whole units, so all points in roughly the same unit cell share an answer.
            // Example: (1.4, 0.6, 2.2) gives "1,1,2".
            return string.Format(CultureInfo.InvariantCulture, "{0:0},{1:0},{2:0}", p.x, p.y, p.z);
        }

        public static bool Indoors(Vector3 p)
        {
            string key = Cell(p);
            if (IndoorCache.TryGetValue(key, out KeyValuePair<bool, float> v)
                && Time.time - v.Value < SearchRadius)
            {
                return v.Key;
            }

            // Samples cover one unit above the point; it counts as indoors only under a roof with
            // cover of at least 0.8.
            Cover.GetCoverForPoint(p + Vector3.up, out float cover, out bool hasRoof, 0.5f);
            bool indoors = hasRoof && cover >= 0.8f;
            // The cache is capped by clearing it outright once it holds more than 2000 entries,
            // not by evicting single entries.
            if (IndoorCache.Count > 2000)
            {
                IndoorCache.Clear();
            }

            IndoorCache[key] = new KeyValuePair<bool, float>(indoors, Time.time);
            return indoors;
        }

        public static Route RouteForPoint(Vector3 p)
        {
            string key = Cell(p);
            if (PointRoutes.TryGetValue(key, out Route r) && Time.time - r.CheckedAt < 20f
                && (r.Door == null || r.Door))
            {
                return r;
            }

            // With isBed false, Find uses the point itself as the spot instead of the bed's sleep
            // spot.
            Route found = Find(p, false);
            if (PointRoutes.Count > 500)
            {
                PointRoutes.Clear();
            }

            PointRoutes[key] = found;
            return found;
        }

        private static Route Find(Vector3 bed, bool isBed = true)
        {
            // The route starts with no door, and it is returned in that state when no candidate
            // survives the loop.
            Route route = new Route { CheckedAt = Time.time };
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "piece");
            }

            // Line of sight is measured from one unit above the sleep spot, while the overlap
            // sphere is still centred on the bed position.
            Vector3 spot = (isBed ? VillageHome.SleepSpot(bed) : bed) + Vector3.up;
            Door best = null;
            float bestDist = float.MaxValue;
            HashSet<Door> seen = new HashSet<Door>();
            foreach (Collider c in Physics.OverlapSphere(bed, SearchRadius))
            {
                Door d = c != null ? c.GetComponentInParent<Door>() : null;
                // A door reached through several of its colliders is handled once, and doors that
                // need a key item are skipped.
                if (d == null || !seen.Add(d) || d.m_keyItem != null)
                {
                    continue;
                }

                // The door centre is raised one unit so that the ray runs at the same height
                // offset as the spot.
                Vector3 aboveDoorCentre = DoorCentre(d) + Vector3.up;
                if (Blocked(spot, aboveDoorCentre, d))
                {
                    continue;
                }

                // The nearest unblocked door wins, measured in a straight line from the raised
                // spot.
                float dist = Vector3.Distance(spot, aboveDoorCentre);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = d;
                }
            }

            if (best == null)
            {
                return route;
            }

            bool measured = Geometry(best, bed, out Vector3 centre, out Vector3 normal);
            // The bed's side of the plane is taken as inside. Example: normal (0,0,1), centre z 5
            // and bed z 8 give a dot of 3, so sign is 1, Inside is centre plus (0,0,1.1) and
            // Outside is centre minus (0,0,1.4).
            int sign = Vector3.Dot(new Vector3(bed.x - centre.x, 0f, bed.z - centre.z), normal) >= 0f ? 1 : -1;
            route.Door = best;
            route.Centre = centre;
            route.Normal = normal;
            route.InsideSign = sign;
            // Spot is stored without the one-unit lift that was used for the line-of-sight test.
            route.Spot = spot - Vector3.up;
            // A measurement that saw no collider retries after four seconds, not after twenty.
            route.CheckedAt = measured ? Time.time : Time.time - 16f;
            route.Inside = centre + normal * sign * 1.1f;
            route.Outside = centre - normal * sign * 1.4f;
            VillagePlugin.Debug("House door for " + (isBed ? "the bed" : "the spot") + " at " + Key(bed) + ": "
                + best.name + " at " + Key(centre) + ".");
            return route;
        }

        /// <summary>Where the floor is for this house. The measured floor when it was seen, one unit under
        /// the door otherwise.</summary>
        public static float FloorOf(Door d)
        {
            // Floors is filled only by Measure on a shut door, so until then the floor is guessed
            // from the transform.
            return Floors.TryGetValue(d, out float y) ? y : d.transform.position.y - 1f;
        }

        /// <summary>The door's own shape, for placing the opening.</summary>
        public static bool Measure(Door d, out Vector3 centre, out Vector3 normal, out float width)
        {
            // The default width of 1.4 stays in place when nothing better is measured; the toward
            // point one unit ahead of the door only matters if Geometry falls back.
            width = 1.4f;
            bool found = Geometry(d, d.transform.position + d.transform.forward, out centre, out normal);
            // A known width is returned at once and skips the collider pass.
            if (Widths.TryGetValue(d, out float knownWidth))
            {
                width = knownWidth;
                return found;
            }

            // A closed door's width is what it spans along its own wall.
            if (found && !IsOpen(d))
            {
                // The horizontal direction along the wall, at a right angle to the normal.
                Vector3 along = Vector3.Cross(Vector3.up, normal);
                float biggest = 0f;
                bool saw = false;
                foreach (Collider c in d.GetComponentsInChildren<Collider>())
                {
                    if (c.isTrigger)
                    {
                        continue;
                    }

                    Vector3 e = c.bounds.extents;
                    // The small extra term ranks flat colliders with zero thickness by their face
                    // size. Example: extents (0.7,1,0) give 0 + 0.0001*0.7*1 = 0.00007, which
                    // beats an empty start of 0.
                    float volume = e.x * e.y * e.z + 0.0001f * (e.x + e.z) * e.y;
                    if (volume <= biggest)
                    {
                        continue;
                    }

                    biggest = volume;
                    saw = true;
                    // Full bounds size projected onto the wall direction and clamped to 0.8
                    // through 6. Example: along (1,0,0) and extents (0.75,1,0.1) give 1.5.
                    width = Mathf.Clamp(2f * (Mathf.Abs(e.x * along.x) + Mathf.Abs(e.z * along.z)), 0.8f, 6f);
                }

                if (!saw)
                {
                    width = 1.4f;
                }

                // Width and floor are cached only on this shut-door path, so calls while the door
                // is open try again later.
                Widths[d] = width;
                float lowest = float.MaxValue;
                foreach (Collider c in d.GetComponentsInChildren<Collider>())
                {
                    if (!c.isTrigger)
                    {
                        lowest = Mathf.Min(lowest, c.bounds.min.y);
                    }
                }

                if (lowest < float.MaxValue)
                {
                    Floors[d] = lowest;
                }
            }

            return found;
        }

        private static bool Geometry(Door d, Vector3 toward, out Vector3 centre, out Vector3 normal)
        {
            // A cached shape always counts as measured.
            if (Shapes.TryGetValue(d, out KeyValuePair<Vector3, Vector3> known))
            {
                centre = known.Key;
                normal = known.Value;
                return true;
            }

            // The flattened forward and right axes are the two candidates for the wall normal.
            Vector3 frontW = d.transform.forward;
            frontW.y = 0f;
            frontW.Normalize();
            Vector3 leafW = d.transform.right;
            leafW.y = 0f;
            leafW.Normalize();
            // Bounds are read only while the door is shut; an open door falls through to the guess
            // at the end.
            if (!IsOpen(d))
            {
                Bounds lb = new Bounds(d.transform.position, Vector3.zero);
                bool gotBounds = false;
                foreach (Collider c in d.GetComponentsInChildren<Collider>())
                {
                    if (c.isTrigger)
                    {
                        continue;
                    }

                    if (!gotBounds)
                    {
                        lb = c.bounds;
                        gotBounds = true;
                    }
                    else
                    {
                        lb.Encapsulate(c.bounds);
                    }
                }

                if (gotBounds)
                {
                    // Centre takes its horizontal position from the combined bounds and its height
                    // from the transform.
                    centre = new Vector3(lb.center.x, d.transform.position.y, lb.center.z);
                    float spread = Mathf.Abs(lb.extents.x * frontW.x) + Mathf.Abs(lb.extents.z * frontW.z);
                    float across = Mathf.Abs(lb.extents.x * leafW.x) + Mathf.Abs(lb.extents.z * leafW.z);
                    // The normal is the axis along which the bounds are thinnest, across the leaf.
                    // Example: forward (0,0,1), right (1,0,0) and extents (0.7,1,0.05) give spread
                    // 0.05 and across 0.7, so the normal is forward.
                    normal = spread <= across ? frontW : leafW;
                    Shapes[d] = new KeyValuePair<Vector3, Vector3>(centre, normal);
                    return true;
                }
            }

            // The fallback picks whichever axis points more nearly toward the toward point, caches
            // nothing and reports false.
            centre = d.transform.position;
            Vector3 to = new Vector3(toward.x - centre.x, 0f, toward.z - centre.z);
            normal = Mathf.Abs(Vector3.Dot(to, frontW)) >= Mathf.Abs(Vector3.Dot(to, leafW)) ? frontW : leafW;
            return false;
        }

        private static Vector3 DoorCentre(Door d)
        {
            // Uses the same bounds rule as Geometry but works whether the door is open or shut and
            // caches nothing.
            Bounds b = new Bounds(d.transform.position, Vector3.zero);
            bool gotBounds = false;
            foreach (Collider c in d.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger)
                {
                    continue;
                }

                if (!gotBounds)
                {
                    b = c.bounds;
                    gotBounds = true;
                }
                else
                {
                    b.Encapsulate(c.bounds);
                }
            }

            Vector3 pos = d.transform.position;
            if (!gotBounds)
            {
                return pos;
            }

            return new Vector3(b.center.x, pos.y, b.center.z);
        }

        private static bool Blocked(Vector3 a, Vector3 b, Door door)
        {
            // Any hit on the mask layers blocks the line unless it is a trigger, part of the given
            // door, a character or a bed. _mask must already be set; Find and InHouse build it
            // before calling.
            foreach (RaycastHit h in Physics.RaycastAll(a, b - a, Vector3.Distance(a, b), _mask))
            {
                if (h.collider == null || h.collider.isTrigger)
                {
                    continue;
                }

                if (door != null && h.collider.transform.IsChildOf(door.transform))
                {
                    continue;
                }

                if (h.collider.GetComponentInParent<Character>() != null
                    || h.collider.GetComponentInParent<Bed>() != null)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>True while the spot is in the same room as this door.</summary>
        public static bool InHouse(Route r, Vector3 p)
        {
            // Points farther than HouseReach horizontally from the route's spot are never in the
            // house.
            if (r == null || r.Door == null || VillageRules.DistanceXZ(p.x, p.z, r.Spot.x, r.Spot.z) > HouseReach)
            {
                return false;
            }

            int side = r.SideOf(p);
            // A point on the outer side still passes within 0.2 of the plane, for example while it
            // stands in the doorway.
            if (side != r.InsideSign && Mathf.Abs(r.Distance(p)) > 0.2f)
            {
                return false;
            }

            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "piece");
            }

            // No door is passed in, so the door's own colliders are not exempt from this
            // line-of-sight test.
            return !Blocked(p + Vector3.up, r.Spot + Vector3.up, null);
        }

        public static bool IsOpen(Door d)
        {
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : null;
            // The door counts as open when the ZDO state is not zero; a missing or invalid view
            // counts as shut.
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt(ZDOVars.s_state, 0) != 0;
        }

        public static int State(Door d)
        {
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : null;
            // Gives the raw state, or 0 when the view is missing or invalid.
            return nv != null && nv.IsValid() ? nv.GetZDO().GetInt(ZDOVars.s_state, 0) : 0;
        }

        public static int AwayState(Door d, Vector3 walkDir)
        {
            return MoveRules.AwayState(Vector3.Dot(d.transform.forward, walkDir));
        }

        public static void Open(Door d, Vector3 walkDir)
        {
            ZNetView nv = d.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid() || IsOpen(d))
            {
                return;
            }

            // The door swings away when the walk follows the door's forward axis; a flip flag set
            // by FlipFor reverses that choice for this door.
            bool away = Vector3.Dot(d.transform.forward, walkDir) > 0f;
            if (Flipped.TryGetValue(d, out bool flip) && flip)
            {
                away = !away;
            }

            nv.InvokeRPC("UseDoor", away);
        }

        public static void FlipFor(Door d)
        {
            // A missing entry counts as false, so the first call sets the flag to true.
            Flipped[d] = !(Flipped.TryGetValue(d, out bool was) && was);
        }

        /// <summary>Which side of the door's normal the leaf has swung to: +1 along it, -1 against it,
        /// 0 shut or barely open.</summary>
        public static int LeafSide(Route r)
        {
            // The side is taken from the solid collider whose centre lies farthest from the door
            // plane.
            if (r?.Door == null || !IsOpen(r.Door))
            {
                return 0;
            }

            float farthest = 0f;
            int side = 0;
            foreach (Collider c in r.Door.GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger)
                {
                    continue;
                }

                float dist = r.Distance(c.bounds.center);
                if (Mathf.Abs(dist) > Mathf.Abs(farthest))
                {
                    farthest = dist;
                    side = dist >= 0f ? 1 : -1;
                }
            }

            // Leaves closer than 0.3 count as shut. Example: farthest -0.5 gives -1, and 0.2 gives
            // 0.
            return Mathf.Abs(farthest) > 0.3f ? side : 0;
        }

        public static void Reserve(Door d, VillagerBody b)
        {
            if (d == null || b == null)
            {
                return;
            }

            // Past 200 entries every reservation is dropped at once.
            if (Reserved.Count > 200)
            {
                Reserved.Clear();
            }

            // A reservation lasts four seconds and replaces any earlier holder.
            Reserved[d] = new KeyValuePair<VillagerBody, float>(b, Time.time + 4f);
        }

        public static bool ReservedByOther(Door d, VillagerBody b)
        {
            // False when the door is free, held by b, held by a destroyed body or past its expiry
            // time.
            return d != null && Reserved.TryGetValue(d, out KeyValuePair<VillagerBody, float> held)
                && held.Key != null && held.Key != b && Time.time < held.Value;
        }

        public static bool Occupied(Route r, VillagerBody me)
        {
            if (r?.Door == null)
            {
                return false;
            }

            // The doorway is occupied by any living character other than me within 2.5 units in
            // height and 1.4 units horizontally of the door centre.
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead())
                {
                    continue;
                }

                if (me != null && c == me.Humanoid)
                {
                    continue;
                }

                Vector3 p = c.transform.position;
                if (Mathf.Abs(p.y - r.Centre.y) > 2.5f)
                {
                    continue;
                }

                if (VillageRules.DistanceXZ(p.x, p.z, r.Centre.x, r.Centre.z) < 1.4f)
                {
                    return true;
                }
            }

            return false;
        }

        public static void Close(Door d)
        {
            ZNetView nv = d != null ? d.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !IsOpen(d))
            {
                return;
            }

            // Only acts on an open door, and always sends true to the RPC.
            nv.InvokeRPC("UseDoor", true);
        }

        internal static void Sweep(bool reset)
        {
            // Reset empties every cache; otherwise only the door-keyed ones are pruned, and the
            // string-keyed caches rely on their age and size limits.
            if (reset)
            {
                Routes.Clear();
                ByDoor.Clear();
                PointRoutes.Clear();
                IndoorCache.Clear();
                Shapes.Clear();
                Widths.Clear();
                Floors.Clear();
                Flipped.Clear();
                Reserved.Clear();
                return;
            }

            StaticSweep.DropDead(ByDoor);
            StaticSweep.DropDead(Shapes);
            StaticSweep.DropDead(Widths);
            StaticSweep.DropDead(Floors);
            StaticSweep.DropDead(Flipped);
            StaticSweep.DropDead(Reserved);
        }
    }
}
