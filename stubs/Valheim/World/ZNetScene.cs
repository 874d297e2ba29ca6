// Stand-in for Valheim: ZNetScene, the prefab registry and the objects shown for the ZDOs near the reference position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_failed = new HashSet<ZDO>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab != null)
            {
                m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        CreateDestroyObjects();
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    // Prefabs added to m_prefabs after Awake are found too, and remembered by hash.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        foreach (GameObject go in m_prefabs)
        {
            if (go != null && go.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = go;
                return go;
            }
        }
        return null;
    }

    public void AddInstance(ZDO zdo, ZNetView nview)
    {
        m_instances[zdo] = nview;
    }

    public void RemoveInstance(ZDO zdo, ZNetView nview)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, nview))
        {
            m_instances.Remove(zdo);
        }
    }

    public GameObject FindInstance(ZDO zdo)
    {
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView nview) && nview != null)
        {
            return nview.gameObject;
        }
        return null;
    }

    public int NrOfInstances()
    {
        return m_instances.Count;
    }

    // Removes the object, and its ZDO when this machine owns it.
    public void Destroy(GameObject go)
    {
        if (go == null)
        {
            return;
        }
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner() && ZDOMan.instance != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        Object.Destroy(go);
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 1;
        Vector2i zone = ZoneSystem.GetZone(point);
        Vector2i center = ZoneSystem.GetZone(refPoint);
        return Mathf.Abs(zone.x - center.x) <= area && Mathf.Abs(zone.y - center.y) <= area;
    }

    public bool OutsideActiveArea(Vector3 point)
    {
        return ZNet.instance == null || !InActiveArea(point, ZNet.instance.GetReferencePosition());
    }

    // Ready when the point is in the active area and every stored object there has been created.
    public bool IsAreaReady(Vector3 point)
    {
        if (OutsideActiveArea(point) || ZDOMan.instance == null)
        {
            return false;
        }
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (!m_instances.ContainsKey(zdo) && GetPrefab(zdo.GetPrefab()) != null && ZoneSystem.GetZone(zdo.GetPosition()) == ZoneSystem.GetZone(point))
            {
                return false;
            }
        }
        return true;
    }

    // Objects are made for stored ZDOs that come into the active area, and put away when their ZDO is gone or
    // they leave it (a ZDO that is not persistent goes with its object).
    private void CreateDestroyObjects()
    {
        if (ZNet.instance == null || ZDOMan.instance == null)
        {
            return;
        }
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        List<ZDO> gone = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null || !kv.Key.IsValid() || !InActiveArea(kv.Key.GetPosition(), refPos))
            {
                gone.Add(kv.Key);
            }
        }
        foreach (ZDO zdo in gone)
        {
            ZNetView nview = m_instances[zdo];
            m_instances.Remove(zdo);
            if (nview != null)
            {
                nview.ResetZDO();
                Object.Destroy(nview.gameObject);
            }
            if (zdo.IsValid() && !zdo.Persistent && zdo.IsOwner())
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }
        // Every ZDO is scanned and all missing objects are made in one frame here, while the game
        // looks only near the reference point and spreads creation over frames.
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (m_instances.ContainsKey(zdo) || !InActiveArea(zdo.GetPosition(), refPos))
            {
                continue;
            }
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null || m_failed.Contains(zdo))
            {
                continue;
            }
            ZNetView.m_useInitZDO = true;
            ZNetView.m_initZDO = zdo;
            GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_useInitZDO = false;
            ZNetView.m_initZDO = null;
            if (!m_instances.ContainsKey(zdo))
            {
                // The view did not take the ZDO (an inactive prefab): not tried again.
                m_failed.Add(zdo);
                Object.Destroy(go);
            }
        }
    }
}
