// Stand-in for the game's PrivateArea (a ward): access is refused within a standing ward's radius.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    /// <summary>Every standing ward; the stand-in world has none unless one is made.</summary>
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;

    public void Awake()
    {
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    /// <summary>True unless a ward covers the point (within its radius plus the given radius).</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area != null && Utils.DistanceXZ(area.transform.position, point) <= area.m_radius + radius)
            {
                return false;
            }
        }
        return true;
    }
}
