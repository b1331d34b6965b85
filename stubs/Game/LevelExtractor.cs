// Stand-in for what the game's Beehive and SapCollector share: a level in the ZDO rising over game time, extracted as items dropped at a spawn point.
using System;
using UnityEngine;

/// <summary>
/// The level logic of Beehive and SapCollector. Each keeps its own fields and its own Awake (the plug-in
/// patches Awake on each type), which calls AwakeExtractor.
/// </summary>
public abstract class LevelExtractor : MonoBehaviour
{
    public Transform m_spawnPoint;

    public ZNetView m_nview;

    /// <summary>The level at which it stops rising.</summary>
    protected abstract int MaxLevel { get; }

    /// <summary>Game seconds per unit of level.</summary>
    protected abstract float SecPerUnit { get; }

    /// <summary>The item dropped for each unit when extracted (none when null).</summary>
    protected abstract ItemDrop ExtractedItem { get; }

    protected void AwakeExtractor()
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
        int level = GetStoredLevel();
        if (start == 0L || level >= MaxLevel)
        {
            zdo.Set("lastTime", now);
            return;
        }
        long perUnit = (long)(SecPerUnit * TimeSpan.TicksPerSecond);
        int units = perUnit > 0 ? (int)Math.Min((now - start) / perUnit, MaxLevel - level) : 0;
        if (units > 0)
        {
            zdo.Set(ZDOVars.s_level, level + units);
            zdo.Set("lastTime", start + units * perUnit);
        }
    }

    /// <summary>The level in the ZDO, 0 without a valid ZDO.</summary>
    protected int GetStoredLevel()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
    }

    /// <summary>Drops the units it holds at the spawn point and starts again from empty.</summary>
    public void RPC_Extract(long sender)
    {
        int level = GetStoredLevel();
        if (!m_nview.IsOwner() || level <= 0)
        {
            return;
        }
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        m_nview.GetZDO().Set("lastTime", ZNet.instance.GetTime().Ticks);
        ItemDrop extracted = ExtractedItem;
        if (extracted != null)
        {
            ItemDrop.ItemData item = extracted.m_itemData.Clone();
            item.m_dropPrefab = extracted.gameObject;
            Transform at = m_spawnPoint != null ? m_spawnPoint : transform;
            ItemDrop.DropItem(item, level, at.position, at.rotation);
        }
    }
}
