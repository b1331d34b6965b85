// Stand-in for the game's ZoneSystem: the ground's height (flat at 0, dipping where ponds are), the sea level, loaded zones.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    /// <summary>A pond: the ground inside dips to -m_depth (with a sloped rim), and water stands at m_level.</summary>
    public class Pond
    {
        public Vector3 m_centre;
        public float m_radius;
        public float m_depth;
        public float m_level;
    }

    public static ZoneSystem instance { get; private set; }

    /// <summary>The sea level: below the flat ground unless set.</summary>
    public float m_waterLevel = -30f;

    /// <summary>Points within this distance (horizontal) of the local player are in loaded zones.</summary>
    public float m_activeRadius = 160f;

    [NonSerialized] public List<Pond> m_ponds = new List<Pond>();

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

    /// <summary>
    /// Digs a pond: within radius of the centre the ground goes down to -depth (over a rim up to 2 m
    /// wide) and water stands at height 0. The host's `water x z radius depth`.
    /// </summary>
    public void AddPond(Vector3 centre, float radius, float depth)
    {
        m_ponds.Add(new Pond { m_centre = centre, m_radius = radius, m_depth = depth, m_level = 0f });
    }

    /// <summary>The pond whose water covers the point (horizontally), or null.</summary>
    public Pond FindPond(Vector3 p)
    {
        foreach (Pond pond in m_ponds)
        {
            if (Utils.DistanceXZ(p, pond.m_centre) < pond.m_radius)
            {
                return pond;
            }
        }
        return null;
    }

    /// <summary>Flat ground at 0, lowered inside ponds. The terrain collider's heightAt reads this.</summary>
    public float GetGroundHeight(Vector3 p)
    {
        float height = 0f;
        foreach (Pond pond in m_ponds)
        {
            float distance = Utils.DistanceXZ(p, pond.m_centre);
            if (distance >= pond.m_radius)
            {
                continue;
            }
            float rim = Mathf.Min(2f, pond.m_radius * 0.5f);
            float dip = pond.m_depth * Mathf.Clamp01((pond.m_radius - distance) / rim);
            height = Mathf.Min(height, -dip);
        }
        return height;
    }

    /// <summary>True within m_activeRadius of the local player (of the origin when there is none).</summary>
    public bool IsZoneLoaded(Vector3 point)
    {
        Vector3 centre = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        return Utils.DistanceXZ(point, centre) <= m_activeRadius;
    }
}
