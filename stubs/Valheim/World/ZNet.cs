// Stand-in for Valheim: ZNet, one machine that is the server (network clock, peers, reference position, save).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs one process as the server. Awake sets the shared instance and builds the ZDOMan and
/// ZRoutedRpc. If a world file exists, Awake reads the clock and then the persistent ZDOs from it.
/// Update advances the clock, makes the reference position follow the local player and lets the
/// ZDOMan hand out objects. Save writes the clock and the ZDOs in that same order. Peers exist only
/// as they are added by hand.
/// </summary>
public interface ISocket
{
    string GetHostName();
}

public class ZNetPeer
{
    private class HostSocket : ISocket
    {
        public string m_host;

        public string GetHostName()
        {
            return m_host;
        }
    }

    public ISocket m_socket;
    public long m_uid;
    public Vector3 m_refPos;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    // Stand-in only: a player connected from elsewhere, for the example.
    public ZNetPeer(long uid, string playerName, Vector3 refPos, string hostName)
    {
        m_socket = new HostSocket { m_host = hostName };
        m_uid = uid;
        m_playerName = playerName;
        m_refPos = refPos;
        m_characterID = new ZDOID(uid, 1u);
    }

}

public class SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public bool IsClassic;

    public SimulationDistance(int nearSimulationDistance, int farSimulationDistance, bool isClassic)
    {
        NearSimulationDistance = nearSimulationDistance;
        FarSimulationDistance = farSimulationDistance;
        IsClassic = isClassic;
    }
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;

    // Stand-in only: set before the world starts to run as a dedicated server.
    public static bool Dedicated;

    // Stand-in only: the session id this machine gets.
    public static long SessionID = 1000001L;

    // Stand-in only: host names that count as admins.
    public List<string> m_adminList = new List<string>();

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private double m_netTime = 1500.0;
    private Vector3 m_referencePosition = Vector3.zero;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(SessionID);
        m_routedRpc = new ZRoutedRpc(true);
        // The server loads the world file a save left: its time and its persistent objects.
        if (File.Exists(WorldFile))
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(WorldFile));
            m_netTime = BitConverter.Int64BitsToDouble(pkg.ReadLong());
            m_zdoMan.Load(pkg);
            ZLog.Log("World loaded.");
        }
    }

    // Stand-in only: the world file, in worlds_local beside the game's BepInEx folder.
    public static string WorldFile => Path.Combine(Path.GetDirectoryName(BepInEx.Paths.BepInExRootPath), "worlds_local", "World.db");

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (Player.m_localPlayer != null)
        {
            m_referencePosition = Player.m_localPlayer.transform.position;
        }
        m_zdoMan.Update(Time.deltaTime);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public bool IsServer()
    {
        // This stub always returns true, so every caller takes the server path, unlike the game,
        // which returns whether this machine hosts the world.
        return true;
    }

    public bool IsDedicated()
    {
        return Dedicated;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public DateTime GetTime()
    {
        return new DateTime((long)(m_netTime * 10000000.0));
    }

    public Vector3 GetReferencePosition()
    {
        return m_referencePosition;
    }

    public void SetReferencePosition(Vector3 pos)
    {
        m_referencePosition = pos;
    }

    public SimulationDistance GetSyncedSimulationDistance()
    {
        int near = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 1;
        return new SimulationDistance(near, 1, true);
    }

    // Stand-in only: the example connects and disconnects players from elsewhere.
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
    }

    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public List<ZNetPeer> GetConnectedPeers()
    {
        return new List<ZNetPeer>(m_peers);
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> list = new List<PlayerInfo>();
        Player local = Player.m_localPlayer;
        if (local != null)
        {
            list.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_characterID = local.GetZDOID(), m_position = local.transform.position });
        }
        foreach (ZNetPeer peer in GetConnectedPeers())
        {
            list.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
        }
        return list;
    }

    public bool IsAdmin(string hostName)
    {
        return m_adminList.Contains(hostName);
    }

    // Writes the world file: the time and the persistent objects.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(BitConverter.DoubleToInt64Bits(m_netTime));
        m_zdoMan.Save(pkg);
        Directory.CreateDirectory(Path.GetDirectoryName(WorldFile));
        File.WriteAllBytes(WorldFile, pkg.GetArray());
        ZLog.Log("World saved.");
    }
}
