// Stand-in for Valheim: ZDO, a typed key/value store for one networked object, with its id (ZDOID) and zone (Vector2i).
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ((int)ID * 397);
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i other && Equals(other);
    }

    public override int GetHashCode()
    {
        return x * 7919 ^ y;
    }

    public static bool operator ==(Vector2i a, Vector2i b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(Vector2i a, Vector2i b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public bool Persistent;
    public ObjectType Type;
    public uint DataRevision;

    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    public bool IsValid()
    {
        return !m_uid.IsNone();
    }

    public bool IsOwner()
    {
        return m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            m_owner = uid;
        }
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        if (m_prefab != prefab)
        {
            m_prefab = prefab;
            DataRevision++;
        }
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        if (m_position != pos)
        {
            m_position = pos;
            DataRevision++;
        }
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation != rot)
        {
            m_rotation = rot;
            DataRevision++;
        }
    }

    private void Store<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
        {
            return;
        }
        map[hash] = value;
        DataRevision++;
    }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, float value) { Store(m_floats, hash, value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, Vector3 value) { Store(m_vec3, hash, value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, int value) { Store(m_ints, hash, value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, bool value) { Store(m_ints, hash, value ? 1 : 0); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, long value) { Store(m_longs, hash, value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(int hash, string value) { Store(m_strings, hash, value ?? ""); }
    public void Set(string name, byte[] bytes) { Set(name.GetStableHashCode(), bytes); }

    public void Set(int hash, byte[] bytes)
    {
        m_byteArrays[hash] = bytes;
        DataRevision++;
    }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float v) ? v : defaultValue; }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue; }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return m_ints.TryGetValue(hash, out int v) ? v : defaultValue; }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue; }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return m_longs.TryGetValue(hash, out long v) ? v : defaultValue; }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return m_strings.TryGetValue(hash, out string v) ? v : defaultValue; }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue; }

    // The object's kind, place and stored values; the id and the owner stay with the ZDO.
    public void Serialize(ZPackage pkg)
    {
        // The layout is this stub's own, not the game's, and Deserialize must read it in the same
        // order: flag, type, prefab, place, rotation, then each table as a count followed by key
        // and value pairs.
        pkg.Write(Persistent);
        pkg.Write((int)Type);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_floats.Count);
        foreach (KeyValuePair<int, float> kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vec3.Count);
        foreach (KeyValuePair<int, Vector3> kv in m_vec3) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count);
        foreach (KeyValuePair<int, long> kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count);
        foreach (KeyValuePair<int, string> kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (KeyValuePair<int, byte[]> kv in m_byteArrays) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? new byte[0]); }
    }

    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_floats[k] = pkg.ReadSingle(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_vec3[k] = pkg.ReadVector3(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_ints[k] = pkg.ReadInt(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_longs[k] = pkg.ReadLong(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_strings[k] = pkg.ReadString(); }
        for (int n = pkg.ReadInt(); n > 0; n--) { int k = pkg.ReadInt(); m_byteArrays[k] = pkg.ReadByteArray(); }
        DataRevision++;
    }

    // Emptied when the object is destroyed: the id becomes None, so IsValid is false from then on.
    public void Reset()
    {
        m_uid = ZDOID.None;
        m_owner = 0L;
        m_floats.Clear();
        m_vec3.Clear();
        m_ints.Clear();
        m_longs.Clear();
        m_strings.Clear();
        m_byteArrays.Clear();
    }

    public override string ToString()
    {
        return "ZDO " + m_uid;
    }
}

public static class ZDOVars
{
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_spawnOre = "SpawnOre".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
}
