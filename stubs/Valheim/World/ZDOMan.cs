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

    private float m_releaseTimer;

    // Every 2 s the server hands out the persistent objects as the game's ZDOMan does: one in a machine's active
    // area (its own reference position's, or a connected player's) that has no owner, or whose owner is not near
    // it, goes to that machine.
    internal void Update(float dt)
    {
        m_releaseTimer += dt;
        if (m_releaseTimer < 2f || ZNet.instance == null)
        {
            return;
        }
        m_releaseTimer = 0f;
        ReleaseNearbyZDOS(ZNet.instance.GetReferencePosition(), s_sessionID);
        foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
        {
            ReleaseNearbyZDOS(peer.m_refPos, peer.m_uid);
        }
    }

    private void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent && zdo.GetOwner() != uid && ZNetScene.InActiveArea(zdo.GetPosition(), refPosition)
                && (!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner())))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    private static bool IsInPeerActiveArea(Vector3 point, long uid)
    {
        if (uid == s_sessionID)
        {
            return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition());
        }
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.m_refPos);
    }

    // The world file's part: the persistent ZDOs with their ids. Loaded ones have no owner until a machine takes them.
    internal void Save(ZPackage pkg)
    {
        List<ZDO> kept = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent)
            {
                kept.Add(zdo);
            }
        }
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept)
        {
            pkg.Write(zdo.m_uid.UserID);
            pkg.Write((int)zdo.m_uid.ID);
            zdo.Serialize(pkg);
        }
    }

    internal void Load(ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            ZDO zdo = new ZDO();
            zdo.m_uid = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt());
            zdo.Deserialize(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
            if (zdo.m_uid.UserID == s_sessionID && zdo.m_uid.ID >= m_nextUid)
            {
                m_nextUid = zdo.m_uid.ID + 1u;
            }
        }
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
