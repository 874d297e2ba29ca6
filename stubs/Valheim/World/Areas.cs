// Stand-in for Valheim: EffectArea (typed areas from their colliders), Cover (roof rays), Pathfinding (straight lines).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    public Type m_type = Type.None;

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    // The area is its collider; radius widens the point into a ball.
    private bool Covers(Vector3 point, float radius)
    {
        if (m_collider == null)
        {
            m_collider = GetComponent<Collider>();
        }
        if (m_collider == null || !isActiveAndEnabled)
        {
            return false;
        }
        return Vector3.Distance(m_collider.ClosestPoint(point), point) <= radius;
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area != null && (area.m_type & type) != 0 && area.Covers(p, radius))
            {
                return area;
            }
        }
        return null;
    }

    public static bool IsPointPlus025InsideBurningArea(Vector3 p)
    {
        return IsPointInsideArea(p + Vector3.up * 0.25f, Type.Burning) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p)
    {
        return IsPointInsideArea(p, Type.NoMonsters);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p, float maxDistance = 10f)
    {
        return IsPointInsideArea(p, Type.NoMonsters, maxDistance);
    }
}

public static class Cover
{
    private static readonly Vector3[] s_rays = MakeRays();

    // Straight up, and rings at 30 and 60 degrees above the horizon.
    private static Vector3[] MakeRays()
    {
        List<Vector3> rays = new List<Vector3> { Vector3.up };
        foreach (float elevation in new[] { 30f, 60f })
        {
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4f;
                float e = elevation * Mathf.Deg2Rad;
                rays.Add(new Vector3(Mathf.Cos(a) * Mathf.Cos(e), Mathf.Sin(e), Mathf.Sin(a) * Mathf.Cos(e)));
            }
        }
        return rays.ToArray();
    }

    private static bool Blocked(Vector3 from, Vector3 dir)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(from, dir, 30f))
        {
            if (hit.collider != null && !hit.collider.isTrigger && hit.collider.GetComponentInParent<Character>() == null)
            {
                return true;
            }
        }
        return false;
    }

    // The share of rays from the point that hit something solid; under a roof when the ray straight up does.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        Vector3 from = startPos + Vector3.up * offset;
        int hits = 0;
        foreach (Vector3 dir in s_rays)
        {
            if (Blocked(from, dir))
            {
                hits++;
            }
        }
        coverPercentage = hits / (float)s_rays.Length;
        underRoof = Blocked(from, Vector3.up);
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        None,
        Humanoid,
        TrollSize,
        HugeSize,
        HorseSize,
        HumanoidNoSwim,
        HumanoidAvoidWater,
        Fish,
        HumanoidBig,
        BigFish,
        GoblinBruteSize,
        HumanoidBigNoSwim,
        Abomination,
        SeekerQueen,
        Wolf
    }

    public static Pathfinding instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // A path is the straight segment between the two points.
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        path.Add(from);
        path.Add(to);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        // HavePath always reports true in this stub, while Valheim's Pathfinding looks for a
        // navmesh path.
        return true;
    }

    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        // The range and agent type are ignored here, and the point is always reported valid, while
        // Valheim's Pathfinding searches the navmesh.
        point = center;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(center, out float height, 1))
        {
            point.y = height;
        }
        return true;
    }
}
