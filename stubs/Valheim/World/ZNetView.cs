// Stand-in for Valheim: ZNetView, the component that ties a GameObject to its ZDO and runs its RPCs in-process.
using System;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set by ZNetScene while it creates an object for a stored ZDO: the new view takes that ZDO.
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private bool m_reset;
    private readonly RpcTable m_functions = new RpcTable();

    private void Awake()
    {
        if (ZDOMan.instance == null || !gameObject.activeInHierarchy)
        {
            return;
        }
        Attach();
    }

    private void Start()
    {
        if (m_zdo == null && !m_reset && ZDOMan.instance != null)
        {
            Attach();
        }
    }

    private void Attach()
    {
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    // The owner keeps the stored place in step with the object, as the game's transform sync does.
    private void LateUpdate()
    {
        if (m_zdo != null && m_zdo.IsValid() && m_zdo.IsOwner())
        {
            m_zdo.SetPosition(transform.position);
            m_zdo.SetRotation(transform.rotation);
        }
    }

    // An object destroyed while it still holds its ZDO takes the ZDO with it; ResetZDO first keeps the ZDO stored.
    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(zdo, this);
        }
        if (zdo.IsOwner() && ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return IsValid() && m_zdo.IsOwner();
    }

    public bool HasOwner()
    {
        return IsValid() && m_zdo.HasOwner();
    }

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void ResetZDO()
    {
        m_zdo = null;
        m_reset = true;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions.Add(name, (s, a) => f(s));
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0)));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1)));
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1), RpcTable.Arg<V>(a, 2)));
    }

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f)
    {
        m_functions.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1), RpcTable.Arg<V>(a, 2), RpcTable.Arg<B>(a, 3)));
    }

    // To the owner: every copy of this object lives in this process, so the call runs here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        InvokeRPC(Everybody, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid())
        {
            return;
        }
        m_functions.Call(ZDOMan.GetSessionID(), method, parameters);
    }

    public void HandleRPC(long sender, string method, object[] parameters)
    {
        if (IsValid())
        {
            m_functions.Call(sender, method, parameters);
        }
    }
}
