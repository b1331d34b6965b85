// Stand-in for the game's Pathfinding: straight paths over the ground; water-avoiding agents stop at deep water.
using System.Collections.Generic;
using UnityEngine;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid = 1,
        HumanoidAvoidWater = 8,
    }

    public static Pathfinding instance { get; private set; }

    /// <summary>Metres between the points of a path.</summary>
    public float m_pointSpacing = 2f;

    /// <summary>Water deeper than this over the ground blocks a water-avoiding agent.</summary>
    public float m_wetDepth = 0.3f;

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
    /// Fills path with points on the ground every few metres along the straight line from -> to.
    /// For HumanoidAvoidWater the way is blocked where it meets deep water (a start in the water may
    /// wade out); then the dry part up to the water is the path when a partial path is allowed
    /// (requireFullPath false, or havePartialPath), else the path is empty and the result false.
    /// </summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePartialPath = false)
    {
        path.Clear();
        float length = Utils.DistanceXZ(from, to);
        int steps = Mathf.Max(1, Mathf.CeilToInt(length / m_pointSpacing));
        bool avoidWater = agentType == AgentType.HumanoidAvoidWater;
        bool wadingOut = avoidWater && IsWet(from);
        bool blocked = false;
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = Vector3.Lerp(from, to, i / (float)steps);
            p.y = Ground(p);
            if (avoidWater && IsWet(p))
            {
                if (!wadingOut)
                {
                    blocked = true;
                    break;
                }
            }
            else
            {
                wadingOut = false;
            }
            path.Add(p);
        }
        if (!blocked)
        {
            return true;
        }
        if (requireFullPath && !havePartialPath)
        {
            path.Clear();
            return false;
        }
        return path.Count > 0;
    }

    public bool IsWet(Vector3 p) => Floating.GetLiquidLevel(p) - Ground(p) > m_wetDepth;

    public static float Ground(Vector3 p) => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
}
