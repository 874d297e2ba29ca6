using System;
using System.Collections.Generic;

namespace MELVINEX.Village.Core
{
    public static class FormationRules
    {
        /// <summary>
        /// Standing slots, in the leader's own frame: forward is the way the squad faces right
        /// now, right the way to its right.
        /// </summary>
        public struct Slot
        {
            public float Right;
            /// <summary>Along the way it is facing.</summary>
            public float Forward;

            public Slot(float r, float f)
            {
                Right = r;
                Forward = f;
            }
        }

        /// <summary>Shown order.</summary>
        public static readonly Formation[] Cycle = { Formation.Free, Formation.Column, Formation.ShieldWall, Formation.Ring };

        /// <summary>Column order; ring and shield wall take it from each soldier's combat role.</summary>
        private static readonly SoldierRole[] ColumnOrder = { SoldierRole.Tank, SoldierRole.Fighter, SoldierRole.Ranger, SoldierRole.Healer };

        /// <summary>Distance between two soldiers standing side by side in a row.</summary>
        public const float Spacing = 1.6f;

        public const float WallAhead = 3f;

        public const float BackRow = 3f;
        public const float RingOuter = 3f;
        public const float RingInner = 1.5f;

        /// <summary>Behind-leader stretch for the column, one per follower.</summary>
        public const float ColumnGap = 2f;

        public const float EngageFromSlot = 6f;
        public const float EngageFree = 10f;
        public const float MeetAt = 6f;
        public const float HoldWithin = 9f;
        public const float March = 2.5f;
        public const float EngageInVillage = 9f;

        public static Formation Next(Formation f)
        {
            // An unknown formation gives IndexOf -1, so it steps to the first in the cycle, Free.
            return Cycle[(Array.IndexOf(Cycle, f) + 1) % Cycle.Length];
        }

        /// <summary>Shown to the player.</summary>
        public static string Name(Formation f)
        {
            switch (f)
            {
                case Formation.Ring: return "Ring";
                case Formation.ShieldWall: return "Shield wall";
                case Formation.Column: return "Column";
            }
            return "Free";
        }

        /// <summary>
        /// Where each soldier stands, indexed like roles; null = not in the formation.
        /// Free has them all null, and so does a character with no role the formation knows.
        /// </summary>
        public static Slot?[] Slots(Formation f, IList<SoldierRole> roles)
        {
            var slots = new Slot?[roles.Count];
            // An empty roles list or Free gives an all-null array of the same length, never null.
            if (f == Formation.Free || roles.Count == 0) return slots;

            if (f == Formation.Column)
            {
                int step = 0;
                foreach (var role in ColumnOrder)
                {
                    for (int i = 0; i < roles.Count; i++)
                    {
                        if (roles[i] != role) continue;
                        // The step counter runs across all roles, so tanks are first behind the
                        // leader and healers last; with one tank and two fighters, forward is -2,
                        // -4 and -6.
                        slots[i] = new Slot(0f, -ColumnGap * ++step);
                    }
                }
                return slots;
            }

            var tanks = new List<int>();
            var fighters = new List<int>();
            var healers = new List<int>();
            for (int i = 0; i < roles.Count; i++)
            {
                // Everything but tanks and healers, rangers included, goes with the fighters.
                if (roles[i] == SoldierRole.Tank)
                    tanks.Add(i);
                else if (roles[i] == SoldierRole.Healer)
                    healers.Add(i);
                else
                    fighters.Add(i);
            }

            if (f == Formation.ShieldWall)
            {
                // Tanks in one row with the healers added at either end in turn; the others in the other row.
                var front = new List<int>();
                front.AddRange(tanks);
                for (int i = 0; i < healers.Count; i++)
                {
                    // Healers go on the right end, then the left, and so on, so the row stays
                    // roughly centred.
                    if (i % 2 == 0) front.Add(healers[i]);
                    else front.Insert(0, healers[i]);
                }
                // Tanks and healers stand ahead of the leader and the fighters behind.
                Line(slots, front, BackRow);
                Line(slots, fighters, -BackRow);
                return slots;
            }

            var outer = new List<int>();
            outer.AddRange(tanks);
            outer.AddRange(healers);
            Circle(slots, outer, RingOuter);
            // A lone fighter would sit on the leader at radius 0, so it is moved straight behind
            // instead.
            Circle(slots, fighters, fighters.Count == 1 ? 0f : RingInner);
            if (fighters.Count == 1) slots[fighters[0]] = new Slot(0f, -RingInner);

            return slots;
        }

        /// <summary>A point <paramref name="dist"/> along a polyline of x,z points; past the end, straight back the way the last section went.</summary>
        public static void PointAlong(IList<float> xs, IList<float> zs, float dist,
                                      float backX, float backZ, out float x, out float z)
        {
            // With no points at all the result is the origin, pushed along the back direction.
            x = xs.Count > 0 ? xs[0] : 0f;
            z = zs.Count > 0 ? zs[0] : 0f;

            float left = dist;
            for (int i = 1; i < xs.Count; i++)
            {
                float dx = xs[i] - xs[i - 1];
                float dz = zs[i] - zs[i - 1];
                float len = (float)Math.Sqrt(dx * dx + dz * dz);
                // Zero-length sections are skipped, so they never divide by zero or change the
                // back direction.
                if (len < 0.0001f) continue;

                if (left <= len)
                {
                    x = xs[i - 1] + dx / len * left;
                    z = zs[i - 1] + dz / len * left;
                    return;
                }

                left -= len;
                x = xs[i];
                z = zs[i];
                // Once a section is passed, its direction replaces the given back direction for
                // any overshoot.
                backX = dx / len;
                backZ = dz / len;
            }

            float bl = (float)Math.Sqrt(backX * backX + backZ * backZ);
            // A zero back vector leaves the point on the last vertex.
            if (bl > 0.0001f)
            {
                x += backX / bl * left;
                z += backZ / bl * left;
            }
        }

        /// <summary>
        /// Where the squad walks when its leader is at (rx,rz) and the enemy at (ex,ez):
        /// to the leader while the enemy is within <see cref="EngageInVillage"/> of it,
        /// else <see cref="MeetAt"/> short of the enemy on the leader's side.
        /// </summary>
        public static void VillageGoal(float rx, float rz, float ex, float ez, out float gx, out float gz)
        {
            float dx = ex - rx;
            float dz = ez - rz;
            float d = (float)Math.Sqrt(dx * dx + dz * dz);
            // Checking d here also keeps the division below off a zero distance.
            if (d <= EngageInVillage) { gx = rx; gz = rz; return; }
            gx = ex - dx / d * MeetAt;
            gz = ez - dz / d * MeetAt;
        }

        /// <summary>Slot units to a world offset: forward is the leader's own facing.</summary>
        public static void ToWorld(Slot s, float yawDeg, out float dx, out float dz)
        {
            double a = yawDeg * Math.PI / 180.0;
            float fx = (float)Math.Sin(a);
            float fz = (float)Math.Cos(a);

            // Right is forward turned a quarter clockwise; at yaw 0 forward is +z and right is +x.
            float rx = fz;
            float rz = -fx;

            dx = rx * s.Right + fx * s.Forward;
            dz = rz * s.Right + fz * s.Forward;
        }

        private static void Line(Slot?[] slots, List<int> who, float forward)
        {
            // Centres the row; three soldiers stand at -1.6, 0 and 1.6.
            float start = -(who.Count - 1) * Spacing / 2f;
            for (int i = 0; i < who.Count; i++)
                slots[who[i]] = new Slot(start + i * Spacing, forward);
        }

        private static void Circle(Slot?[] slots, List<int> who, float radius)
        {
            for (int i = 0; i < who.Count; i++)
            {
                // Each first entry lands straight ahead at angle 0, and the rest are spaced evenly
                // around.
                double a = 2.0 * Math.PI * i / who.Count;
                slots[who[i]] = new Slot((float)(Math.Sin(a) * radius), (float)(Math.Cos(a) * radius));
            }
        }
    }

    public enum Formation { Free = 0, Column = 1, ShieldWall = 2, Ring = 3 }
}
