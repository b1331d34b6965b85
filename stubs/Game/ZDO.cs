// Stand-in for the game's ZDO: an object's saved state, kept whether or not the object is loaded.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;

    /// <summary>The ZDOMan sector list the ZDO sits in, or -1 once it is dropped.</summary>
    public int m_sector = -1;

    public bool m_valid = true;
    public long m_owner;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;

    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();

    public bool IsValid() => m_valid;

    public int GetPrefab() => m_prefab;

    public void SetOwner(long owner) => m_owner = owner;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public Vector3 GetPosition() => m_position;

    /// <summary>Moves the ZDO, and into another sector list when it crosses a sector's edge.</summary>
    public void SetPosition(Vector3 position)
    {
        m_position = position;
        if (m_valid && ZDOMan.instance != null)
        {
            ZDOMan.instance.UpdateSector(this);
        }
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    // float
    public void Set(int hash, float value) => m_floats[hash] = value;
    /// <summary>
    /// Setting a value here only stores it. The game's ZDO also bumps its data revision so the
    /// change is sent to other peers, which this stub never does.
    /// </summary>
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    // int
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    // bool, kept as an int (1 or 0) as the game does
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    // long
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    // string
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    // Vector3
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);

    // Quaternion
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);

    public override string ToString() => "ZDO " + m_uid;
}
