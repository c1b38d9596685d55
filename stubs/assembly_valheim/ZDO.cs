// Stand-in for Valheim's ZDO: a networked object's id, prefab, place, owner and named values.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    /// <summary>
    /// One dictionary holds every type here, so a string set under a name replaces an int under the
    /// same name, unlike the game, which keeps each value type apart; setting a value also never
    /// marks the object changed for syncing.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 position)
    {
        m_position = position;
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rotation)
    {
        m_rotation = rotation;
    }

    public Vector2s GetSector()
    {
        return ZDOMan.GetSector(m_position);
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return m_owner == ZNet.GetUID();
    }

    public void Set(string name, int value)
    {
        m_values[name.GetStableHashCode()] = value;
    }

    public void Set(int hash, int value)
    {
        m_values[hash] = value;
    }

    public void Set(string name, string value)
    {
        m_values[name.GetStableHashCode()] = value;
    }

    public int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return Get(hash, defaultValue);
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return Get(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(string name, string defaultValue = "")
    {
        return Get(name.GetStableHashCode(), defaultValue);
    }

    // A value stored under the key with another type reads as the default.
    private T Get<T>(int hash, T defaultValue)
    {
        object value;
        return m_values.TryGetValue(hash, out value) && value is T ? (T)value : defaultValue;
    }
}
