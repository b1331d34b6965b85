// Stand-in for the game's MaterialMan: records the shader values set per object (read back by the host).
using System;
using System.Collections.Generic;
using UnityEngine;

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance { get; private set; }

    /// <summary>The colours set on each object, by shader property id.</summary>
    [NonSerialized] public Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void SetValue(GameObject go, int nameID, Color value, bool refresh)
    {
        if (!m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values = new Dictionary<int, Color>();
            m_values[go] = values;
        }
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_values.TryGetValue(go, out Dictionary<int, Color> values))
        {
            values.Remove(nameID);
            if (values.Count == 0)
            {
                m_values.Remove(go);
            }
        }
    }

    /// <summary>The colour set on the object for that property, if one is set.</summary>
    public bool TryGetValue(GameObject go, int nameID, out Color value)
    {
        value = default;
        return go != null && m_values.TryGetValue(go, out Dictionary<int, Color> values) && values.TryGetValue(nameID, out value);
    }
}
