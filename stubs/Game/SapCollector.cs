// Stand-in for the game's SapCollector (sap extractor): its sap level in its ZDO rises over game time; extracting drops that much sap at its spawn point.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SapCollector : MonoBehaviour
{
    public string m_name = "SapCollector";
    public int m_maxLevel = 10;

    /// <summary>Game seconds per unit of sap.</summary>
    public float m_secPerUnit = 60f;
    public ItemDrop m_spawnItem;
    public Transform m_spawnPoint;

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RPC_Extract", RPC_Extract);
        }
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks;
        // s_lastTime: when the unit now filling began.
        long start = zdo.GetLong("lastTime", 0L);
        int level = GetLevel();
        if (start == 0L || level >= m_maxLevel)
        {
            zdo.Set("lastTime", now);
            return;
        }
        long perUnit = (long)(m_secPerUnit * TimeSpan.TicksPerSecond);
        int units = perUnit > 0 ? (int)Math.Min((now - start) / perUnit, m_maxLevel - level) : 0;
        if (units > 0)
        {
            zdo.Set(ZDOVars.s_level, level + units);
            zdo.Set("lastTime", start + units * perUnit);
        }
    }

    public int GetLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    /// <summary>Drops the sap it holds at the spawn point and starts again from empty.</summary>
    public void RPC_Extract(long sender)
    {
        int level = GetLevel();
        if (!m_nview.IsOwner() || level <= 0)
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        m_nview.GetZDO().Set("lastTime", ZNet.instance.GetTime().Ticks);
        if (m_spawnItem != null)
        {
            ItemDrop.ItemData item = m_spawnItem.m_itemData.Clone();
            item.m_dropPrefab = m_spawnItem.gameObject;
            Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
            ItemDrop.DropItem(item, level, at.position, at.rotation);
        }
    }
}
