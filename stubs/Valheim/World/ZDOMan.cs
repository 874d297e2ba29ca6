// Stand-in for Valheim: ZDOMan, the list of the world's ZDOs (create, look up, destroy, search by prefab and zone).
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private static long s_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO();
        zdo.m_uid = new ZDOID(s_sessionID, m_nextUid++);
        zdo.SetOwner(s_sessionID);
        zdo.SetPrefab(prefabHash);
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid())
        {
            return;
        }
        m_objectsByID.Remove(zdo.m_uid);
        zdo.Reset();
    }

    public List<ZDO> GetAllZDOs()
    {
        return new List<ZDO>(m_objectsByID.Values);
    }

    // One call goes through every ZDO, so the search is done at once and returns true.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        if (index > 0)
        {
            return true;
        }
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.GetPrefab() == hash)
            {
                zdos.Add(zdo);
            }
        }
        index = 1;
        return true;
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        int near = simulationDistance.NearSimulationDistance;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            int d = Mathf.Max(Mathf.Abs(zone.x - sector.x), Mathf.Abs(zone.y - sector.y));
            if (d <= near)
            {
                sectorObjects.Add(zdo);
            }
            else if (distantSectorObjects != null && d <= near + simulationDistance.FarSimulationDistance)
            {
                distantSectorObjects.Add(zdo);
            }
        }
    }
}
