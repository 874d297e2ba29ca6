// Stand-in for Valheim: ZRoutedRpc, named calls between machines; with one machine they run here at once.
using System;
using System.Collections.Generic;
using System.Globalization;

// Stand-in only: the handlers registered under a name, called with the arguments as a real package would deliver them.
public class RpcTable
{
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public void Add(string name, Action<long, object[]> f)
    {
        m_functions[name.GetStableHashCode()] = f;
    }

    public void Remove(string name)
    {
        m_functions.Remove(name.GetStableHashCode());
    }

    public bool Call(long sender, string name, object[] args)
    {
        if (!m_functions.TryGetValue(name.GetStableHashCode(), out Action<long, object[]> f))
        {
            return false;
        }
        f(sender, args ?? new object[0]);
        return true;
    }

    // A package arrives as a fresh copy read from the start; numbers arrive as the type the handler reads.
    public static T Arg<T>(object[] args, int i)
    {
        object v = i < args.Length ? args[i] : null;
        if (v is ZPackage pkg)
        {
            v = new ZPackage(pkg.GetArray());
        }
        if (v == null)
        {
            return default(T);
        }
        if (v is T t)
        {
            return t;
        }
        if (typeof(T).IsEnum)
        {
            return (T)Enum.ToObject(typeof(T), v);
        }
        return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    private readonly RpcTable m_functions = new RpcTable();
    private readonly bool m_server;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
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

    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f)
    {
        m_functions.Add(name, (s, a) => f(s, RpcTable.Arg<T>(a, 0), RpcTable.Arg<U>(a, 1), RpcTable.Arg<V>(a, 2), RpcTable.Arg<B>(a, 3), RpcTable.Arg<K>(a, 4)));
    }

    // To the server, which is this machine.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZDOMan.GetSessionID(), methodName, parameters);
    }

    // Everybody and this machine run it here; a player elsewhere has no process here, so what reaches one is shown.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID == Everybody || targetPeerID == ZDOMan.GetSessionID())
        {
            m_functions.Call(ZDOMan.GetSessionID(), methodName, parameters);
        }
        foreach (ZNetPeer peer in ZNet.instance != null ? ZNet.instance.GetConnectedPeers() : new List<ZNetPeer>())
        {
            if (targetPeerID == Everybody || targetPeerID == peer.m_uid)
            {
                System.Console.WriteLine("[net] " + peer.m_playerName + " gets " + methodName + " (" + string.Join(", ", Array.ConvertAll(parameters ?? new object[0],
                    p => p is ZPackage pkg ? "a package of " + pkg.GetArray().Length + " bytes" : Convert.ToString(p, CultureInfo.InvariantCulture))) + ")");
            }
        }
    }

    // A call for one object goes to the view that shows its ZDO here.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID())
        {
            return;
        }
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(targetZDO) : null;
        UnityEngine.GameObject go = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        ZNetView nview = go != null ? go.GetComponent<ZNetView>() : null;
        if (nview != null)
        {
            nview.HandleRPC(ZDOMan.GetSessionID(), methodName, parameters);
        }
    }

    // Stand-in only: the example delivers a call as if a player elsewhere had sent it.
    public void HandleFrom(long sender, string methodName, params object[] parameters)
    {
        m_functions.Call(sender, methodName, parameters);
    }
}
