// Stand-in for the game's BaseAI: steering a character (paths, direction, facing) and deciding who is an enemy.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    /// <summary>Waypoints nearer than this (horizontally) count as reached.</summary>
    public const float WaypointReached = 0.3f;

    /// <summary>Seconds a path is followed before it is asked for again.</summary>
    public const float PathRefresh = 1f;

    public float m_viewRange = 20f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public bool m_avoidWater;
    public float m_randomMoveRange = 10f;

    [NonSerialized] public Vector3 m_spawnPoint;
    [NonSerialized] public List<Vector3> m_path = new List<Vector3>();
    [NonSerialized] public Vector3 m_pathTarget;
    [NonSerialized] public float m_pathTime = -1000f;
    [NonSerialized] public bool m_alerted;
    [NonSerialized] public Character m_character;
    [NonSerialized] public ZNetView m_nview;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        m_spawnPoint = zdo != null ? zdo.GetVec3(ZDOVars.s_spawnPoint, transform.position) : transform.position;
    }

    /// <summary>Runs the AI each physics step on the owner.</summary>
    public virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || m_character.IsDead())
        {
            return;
        }
        UpdateAI(Time.fixedDeltaTime);
    }

    /// <summary>One step of the AI; a plain BaseAI stands still.</summary>
    public virtual bool UpdateAI(float dt)
    {
        StopMoving();
        return true;
    }

    /// <summary>
    /// Enemies by faction: players and Dvergr on one side, everything else (monsters, the training
    /// dummy) on the other; each side is the other's enemy, never its own.
    /// </summary>
    public static bool IsEnemy(Character a, Character b)
    {
        return IsFriendly(a.GetFaction()) != IsFriendly(b.GetFaction());
    }

    public static bool IsFriendly(Character.Faction faction)
    {
        return faction == Character.Faction.Players || faction == Character.Faction.Dverger;
    }

    /// <summary>
    /// Walks along a path to the point (asked for again each second or when the point moves);
    /// true once within dist (horizontally), or when the path can bring the body no closer.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 position = transform.position;
        if (Utils.DistanceXZ(position, point) <= dist)
        {
            StopMoving();
            return true;
        }
        if (Time.time - m_pathTime > PathRefresh || Utils.DistanceXZ(point, m_pathTarget) > 1f || m_path.Count == 0)
        {
            m_pathTarget = point;
            m_pathTime = Time.time;
            if (Pathfinding.instance == null
                || !Pathfinding.instance.GetPath(position, point, m_path, m_pathAgentType, false, true, false))
            {
                m_path.Clear();
            }
        }
        while (m_path.Count > 0 && Utils.DistanceXZ(position, m_path[0]) < WaypointReached)
        {
            m_path.RemoveAt(0);
        }
        if (m_path.Count == 0)
        {
            StopMoving();
            return true;
        }
        Vector3 dir = m_path[0] - position;
        dir.y = 0f;
        MoveTowards(dir.normalized, run);
        return false;
    }

    /// <summary>Steers straight at the point (nothing blocks a body in the stand-in); true once within dist.</summary>
    public bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        if (dir.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        MoveTowards(dir.normalized, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.SetMoveDir(dir);
        m_character.SetRun(run);
        if (dir.sqrMagnitude > 0.0001f)
        {
            LookTowards(dir);
        }
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    public void LookTowards(Vector3 dir)
    {
        m_character.SetLookDir(dir);
    }

    public void SetAlerted(bool alert) => m_alerted = alert;

    public bool IsAlerted() => m_alerted;
}
