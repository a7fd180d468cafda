// Stands in for the game's ZDO (plain stand-in, not the real thing): a networked object's saved values, keyed by name hash, plus its owner peer.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;

    private long m_owner;
    private int m_prefab;
    private bool m_valid = true;
    /// <summary>
    /// Each Set here only writes the matching dictionary; unlike the game's ZDO, it raises no data
    /// revision, so nothing marks the change for sending to other peers.
    /// </summary>
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid)
    {
        m_uid = uid;
    }

    public bool IsValid()
    {
        return m_valid;
    }

    public void Invalidate()
    {
        m_valid = false;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public bool IsOwner()
    {
        return m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public void Set(string name, int value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        m_ints[hash] = value;
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, float value)
    {
        m_floats[hash] = value;
    }

    public void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        m_longs[hash] = value;
    }

    public void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, string value)
    {
        m_strings[hash] = value ?? "";
    }

    public void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, bool value)
    {
        m_ints[hash] = value ? 1 : 0;
    }

    public void Set(string name, Vector3 value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Vector3 value)
    {
        m_vecs[hash] = value;
    }

    public void Set(string name, Quaternion value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, Quaternion value)
    {
        m_quats[hash] = value;
    }

    public void Set(string name, ZDOID value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, ZDOID value)
    {
        m_zdoids[hash] = value;
    }

    public void Set(string name, byte[] value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, byte[] value)
    {
        m_bytes[hash] = value;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    }

    public bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    public bool GetBool(int hash, bool defaultValue = false)
    {
        return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    }

    public Vector3 GetVec3(string name, Vector3 defaultValue)
    {
        return GetVec3(name.GetStableHashCode(), defaultValue);
    }

    public Vector3 GetVec3(int hash, Vector3 defaultValue)
    {
        return m_vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    }

    public Quaternion GetQuaternion(string name, Quaternion defaultValue)
    {
        return GetQuaternion(name.GetStableHashCode(), defaultValue);
    }

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue)
    {
        return m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    }

    public ZDOID GetZDOID(string name)
    {
        return GetZDOID(name.GetStableHashCode());
    }

    public ZDOID GetZDOID(int hash)
    {
        return m_zdoids.TryGetValue(hash, out ZDOID v) ? v : ZDOID.None;
    }

    public byte[] GetByteArray(string name, byte[] defaultValue = null)
    {
        return GetByteArray(name.GetStableHashCode(), defaultValue);
    }

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    }

    public override string ToString()
    {
        return m_uid.ToString();
    }
}
