// Stand-in for Valheim: ZoneSystem, a flat world (ground at y = 0 but where the heightmap is levelled) cut into 64 m zones, with the global keys.
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public const float c_ZoneSize = 64f;

    public float m_waterLevel = -30f;
    public int m_activeArea = 1;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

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

    public static Vector2i GetZone(Vector3 point)
    {
        return new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        return ZNet.instance != null && ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
    }

    public float GetGroundHeight(Vector3 p)
    {
        return Heightmap.FindHeightmap(p).GetHeight(p);
    }

    // The top of whatever solid stands under the point (floors, rocks), else the ground.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        Vector3 from = new Vector3(p.x, p.y + heightMargin, p.z);
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, heightMargin + 1000f))
        {
            if (hit.collider == null || hit.collider.isTrigger || hit.collider.GetComponentInParent<Character>() != null)
            {
                continue;
            }
            height = Mathf.Max(height, hit.point.y);
        }
        return true;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name.ToLowerInvariant());
    }

    public void SetGlobalKey(string name)
    {
        m_globalKeys.Add(name.ToLowerInvariant());
    }

    public void RemoveGlobalKey(string name)
    {
        m_globalKeys.Remove(name.ToLowerInvariant());
    }

}
