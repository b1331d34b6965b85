// Stand-in for the game's Player: a humanoid the person plays; the first one made is the local player.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    /// <summary>Every live player.</summary>
    public static List<Player> s_players = new List<Player>();

    public string m_playerName = "Player";

    [NonSerialized] public long m_playerID;

    public override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_playerID = ZDOMan.GetSessionID();
        if (m_localPlayer == null)
        {
            m_localPlayer = this;
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public static List<Player> GetAllPlayers() => s_players;

    /// <summary>The nearest live player within maxRange of the point, or null.</summary>
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player closest = null;
        float best = maxRange;
        foreach (Player player in s_players)
        {
            if (player == null || player.IsDead())
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, point);
            if (distance <= best)
            {
                best = distance;
                closest = player;
            }
        }
        return closest;
    }
}
