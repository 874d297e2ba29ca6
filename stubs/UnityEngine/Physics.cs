// Stand-in for Unity (physics queries): Physics over the colliders that exist (spheres, boxes, capsules), Collider shapes, Rigidbody data, LayerMask names.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float distance => m_Distance;
        /// <summary>
        /// Gives the collider's own transform even when the Rigidbody sits on a parent, where Unity
        /// gives the Rigidbody's transform in that case.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        private int m_Mask;

        /// <summary>
        /// Layer names come only from this fixed table, unlike Unity, where they come from the
        /// project's layer settings. Unity's built-in names such as "Ignore Raycast" or "Water" are
        /// absent, so NameToLayer gives -1 for them here, and GetMask leaves them out of the mask.
        /// </summary>
        static LayerMask()
        {
            s_names[0] = "Default";
            s_names[9] = "character";
            s_names[10] = "piece";
            s_names[11] = "terrain";
            s_names[12] = "item";
            s_names[14] = "character_trigger";
            s_names[15] = "static_solid";
            s_names[16] = "piece_nonsolid";
            s_names[20] = "Default_small";
        }

        public int value
        {
            get { return m_Mask; }
            set { m_Mask = value; }
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;
        private static readonly HashSet<long> s_ignored = new HashSet<long>();

        private static int s_queries;

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            // UseGlobal always counts triggers here, as if Unity's queriesHitTriggers were left at
            // its default of true. No such setting exists in this stub.
            bool triggers = q != QueryTriggerInteraction.Ignore;
            // A query only reads, so the list is walked in place; destroyed colliders are dropped
            // now and then rather than on every query (a fence scan asks thousands of times a frame).
            if (++s_queries % 256 == 0)
            {
                Collider.u_all.RemoveAll(c => c.u_destroyed);
            }
            List<Collider> all = Collider.u_all;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!c.u_destroyed && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)
                    && c.enabled && c.gameObject.activeInHierarchy)
                {
                    yield return c;
                }
            }
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if ((c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius)
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius) => OverlapCapsule(point0, point1, radius, AllLayers, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask) => OverlapCapsule(point0, point1, radius, layerMask, QueryTriggerInteraction.UseGlobal);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (SegmentTouches(c, point0, point1, radius))
                {
                    found.Add(c);
                }
            }
            return found.ToArray();
        }

        private static bool SegmentTouches(Collider c, Vector3 a, Vector3 b, float radius)
        {
            // Unity's capsule test is exact. This one tries at most four alternating closest-point
            // steps between the segment and the collider, so an overlap that the steps have not
            // reached by then counts as a miss.
            Vector3 s = Shapes.ClosestOnSegment(a, b, c.bounds.center);
            for (int i = 0; i < 4; i++)
            {
                Vector3 p = c.ClosestPoint(s);
                if ((p - s).sqrMagnitude <= radius * radius)
                {
                    return true;
                }
                s = Shapes.ClosestOnSegment(a, b, p);
            }
            return (c.ClosestPoint(s) - s).sqrMagnitude <= radius * radius;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask) => CheckSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask) => CheckBox(center, halfExtents, orientation, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds box = Shapes.BoxBounds(center, orientation, halfExtents);
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds cb = c.bounds;
                if (Mathf.Abs(cb.center.x - box.center.x) > cb.extents.x + box.extents.x
                    || Mathf.Abs(cb.center.y - box.center.y) > cb.extents.y + box.extents.y
                    || Mathf.Abs(cb.center.z - box.center.z) > cb.extents.z + box.extents.z)
                {
                    continue;
                }
                // After the coarse bounds test, the box overlap is again found by at most four
                // alternating closest-point steps, rather than Unity's exact test. An overlap that
                // the steps don't reach within the 1e-8 squared tolerance is missed.
                Vector3 s = center;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 p = c.ClosestPoint(s);
                    Vector3 q = Shapes.ClosestOnBox(center, orientation, halfExtents, p);
                    if ((p - q).sqrMagnitude <= 1e-8f)
                    {
                        return true;
                    }
                    s = q;
                }
            }
            return false;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance) => RaycastAll(origin, direction, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => RaycastAll(origin, direction, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Vector3 dir = direction.normalized;
            if (dir.sqrMagnitude == 0f)
            {
                return hits.ToArray();
            }
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.u_Ray(origin, dir, out float t, out Vector3 normal) && t <= maxDistance)
                {
                    hits.Add(new RaycastHit { m_Collider = c, m_Distance = t, m_Point = origin + dir * t, m_Normal = normal });
                }
            }
            return hits.ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.distance < hitInfo.distance)
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Raycast(start, end - start, Vector3.Distance(start, end), layerMask, queryTriggerInteraction);
        }

        private static long PairKey(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? ((long)x << 32) ^ (uint)y : ((long)y << 32) ^ (uint)x;
        }

        /// <summary>
        /// Pairs are only recorded here. No query or simulation in this stub reads the set, while
        /// in Unity the pair stops colliding.
        /// </summary>
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if (ignore)
            {
                s_ignored.Add(PairKey(collider1, collider2));
            }
            else
            {
                s_ignored.Remove(PairKey(collider1, collider2));
            }
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
    }

    /// <summary>
    /// A collider type without its own override here behaves as a single point at its transform for
    /// overlaps and is never hit by rays. Unity gives every collider type its real shape.
    /// </summary>
    public class Collider : Component
    {
        internal static readonly List<Collider> u_all = new List<Collider>();

        protected Collider()
        {
            u_all.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;

        internal virtual bool u_Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            return false;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get
            {
                float r = WorldRadius;
                return new Bounds(transform.TransformPoint(center), new Vector3(r, r, r) * 2f);
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            return Shapes.ClosestOnCapsule(c, c, WorldRadius, position);
        }

        internal override bool u_Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            return Shapes.RayCapsule(origin, dir, c, c, WorldRadius, out t, out normal);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        private void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            float[] sc = { Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z) };
            int d = Math.Max(0, Math.Min(2, direction));
            r = radius * Math.Max(sc[(d + 1) % 3], sc[(d + 2) % 3]);
            float half = Math.Max(0f, height * 0.5f * sc[d] - r);
            Vector3 axis = Vector3.zero;
            axis[d] = 1f;
            Vector3 c = transform.TransformPoint(center);
            Vector3 w = transform.rotation * axis;
            a = c - w * half;
            b = c + w * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                Bounds bb = new Bounds(a, new Vector3(r, r, r) * 2f);
                bb.Encapsulate(new Bounds(b, new Vector3(r, r, r) * 2f));
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Shapes.ClosestOnCapsule(a, b, r, position);
        }

        internal override bool u_Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            World(out Vector3 a, out Vector3 b, out float r);
            return Shapes.RayCapsule(origin, dir, a, b, r, out t, out normal);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        private Vector3 Half
        {
            get
            {
                Vector3 s = Vector3.Scale(size, transform.lossyScale) * 0.5f;
                return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z));
            }
        }

        public override Bounds bounds => Shapes.BoxBounds(transform.TransformPoint(center), transform.rotation, Half);

        public override Vector3 ClosestPoint(Vector3 position)
        {
            return Shapes.ClosestOnBox(transform.TransformPoint(center), transform.rotation, Half, position);
        }

        internal override bool u_Ray(Vector3 origin, Vector3 dir, out float t, out Vector3 normal)
        {
            return Shapes.RayBox(origin, dir, transform.TransformPoint(center), transform.rotation, Half, out t, out normal);
        }
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0
    }

    /// <summary>
    /// Velocity, gravity, kinematic state and constraints are stored but never applied. Nothing
    /// moves the body, unlike Unity, whose physics step integrates them.
    /// </summary>
    public class Rigidbody : Component
    {
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 velocity { get; set; }

        public Vector3 angularVelocity { get; set; }

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            // Angular velocity is taken about the transform position here, not about the world
            // centre of mass that Unity uses.
            return velocity + Vector3.Cross(angularVelocity, worldPoint - position);
        }
    }

    internal static class Shapes
    {
        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-12f)
            {
                return a;
            }
            return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        public static Vector3 ClosestOnCapsule(Vector3 a, Vector3 b, float r, Vector3 p)
        {
            Vector3 q = ClosestOnSegment(a, b, p);
            Vector3 d = p - q;
            return d.sqrMagnitude <= r * r ? p : q + d.normalized * r;
        }

        public static Vector3 ClosestOnBox(Vector3 c, Quaternion rot, Vector3 half, Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rot) * (p - c);
            l = new Vector3(Mathf.Clamp(l.x, -half.x, half.x), Mathf.Clamp(l.y, -half.y, half.y), Mathf.Clamp(l.z, -half.z, half.z));
            return c + rot * l;
        }

        public static Bounds BoxBounds(Vector3 c, Quaternion rot, Vector3 half)
        {
            Vector3 ax = rot * new Vector3(half.x, 0f, 0f), ay = rot * new Vector3(0f, half.y, 0f), az = rot * new Vector3(0f, 0f, half.z);
            Vector3 e = new Vector3(Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x), Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Bounds(c, e * 2f);
        }

        public static bool RayBox(Vector3 origin, Vector3 dir, Vector3 c, Quaternion rot, Vector3 half, out float t, out Vector3 normal)
        {
            Quaternion inv = Quaternion.Inverse(rot);
            Vector3 o = inv * (origin - c), d = inv * dir;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -half[i] || o[i] > half[i])
                    {
                        t = 0f;
                        normal = Vector3.zero;
                        return false;
                    }
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                if (t1 > t2)
                {
                    float x = t1;
                    t1 = t2;
                    t2 = x;
                }
                if (t1 > tmin)
                {
                    tmin = t1;
                    axis = i;
                }
                tmax = Math.Min(tmax, t2);
            }
            t = tmin;
            normal = Vector3.zero;
            if (axis < 0 || tmin > tmax || tmin < 0f)
            {
                return false;
            }
            Vector3 n = Vector3.zero;
            n[axis] = d[axis] > 0f ? -1f : 1f;
            normal = rot * n;
            return true;
        }

        public static bool RayCapsule(Vector3 origin, Vector3 dir, Vector3 a, Vector3 b, float r, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity;
            normal = Vector3.zero;
            if ((ClosestOnSegment(a, b, origin) - origin).sqrMagnitude <= r * r)
            {
                return false;
            }
            RaySphere(origin, dir, a, r, ref t);
            RaySphere(origin, dir, b, r, ref t);
            Vector3 axis = b - a;
            float len = axis.magnitude;
            if (len > 1e-6f)
            {
                Vector3 u = axis / len;
                Vector3 oc = origin - a;
                Vector3 dp = dir - u * Vector3.Dot(dir, u), op = oc - u * Vector3.Dot(oc, u);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - (float)Math.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(oc + dir * tc, u);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t)
                    {
                        t = tc;
                    }
                }
            }
            if (float.IsPositiveInfinity(t))
            {
                return false;
            }
            Vector3 hit = origin + dir * t;
            normal = (hit - ClosestOnSegment(a, b, hit)).normalized;
            return true;
        }

        private static void RaySphere(Vector3 origin, Vector3 dir, Vector3 c, float r, ref float best)
        {
            Vector3 oc = origin - c;
            float bq = Vector3.Dot(oc, dir);
            float disc = bq * bq - (oc.sqrMagnitude - r * r);
            if (disc < 0f)
            {
                return;
            }
            float t = -bq - (float)Math.Sqrt(disc);
            if (t >= 0f && t < best)
            {
                best = t;
            }
        }
    }
}
