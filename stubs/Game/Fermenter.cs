// Stand-in for the game's Fermenter: holds one mead base (content and start time in its ZDO), ferments it under a roof, and is tapped for its mead.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fermenter : MonoBehaviour
{
    public string m_name = "Fermenter";

    /// <summary>Game seconds a base takes to ferment (while covered).</summary>
    public float m_fermentationDuration = 600f;

    /// <summary>Seconds between tapping and the mead coming out.</summary>
    public float m_tapDelay = 1.5f;
    public Transform m_outputPoint;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>A piece within 20 m straight above it (checked every few seconds).</summary>
    [NonSerialized]
    public bool m_hasRoof;

    /// <summary>Open to the sky: here, simply no roof.</summary>
    [NonSerialized]
    public bool m_exposed = true;

    [NonSerialized]
    public float m_nextRoofCheck;

    [NonSerialized]
    public long m_lastUpdate;

    /// <summary>A tapped brew waiting for the tap delay before it comes out.</summary>
    [NonSerialized]
    public ItemConversion m_tapped;

    [NonSerialized]
    public float m_tappedAt;

    public ZNetView m_nview;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<int, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_Tap", RPC_Tap);
        }
        CheckRoof();
    }

    public void Update()
    {
        if (Time.time >= m_nextRoofCheck)
        {
            CheckRoof();
        }
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        long now = ZNet.instance.GetTime().Ticks;
        ZDO zdo = m_nview.GetZDO();
        // Fermenting stops while it is not covered: the start time moves on with the clock.
        if (m_lastUpdate != 0L && GetContent() != 0 && !(m_hasRoof && !m_exposed))
        {
            zdo.Set("startTime", zdo.GetLong("startTime", now) + (now - m_lastUpdate));
        }
        m_lastUpdate = now;
        if (m_tapped != null && Time.time >= m_tappedAt + m_tapDelay)
        {
            ItemDrop.ItemData item = m_tapped.m_to.m_itemData.Clone();
            item.m_dropPrefab = m_tapped.m_to.gameObject;
            Transform at = m_outputPoint != null ? m_outputPoint : transform;
            ItemDrop.DropItem(item, m_tapped.m_producedItems, at.position, at.rotation);
            m_tapped = null;
        }
    }

    private void CheckRoof()
    {
        m_nextRoofCheck = Time.time + 2f;
        m_hasRoof = Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, 20f, LayerMask.GetMask("piece"));
        m_exposed = !m_hasRoof;
    }

    /// <summary>What it holds: the stable hash of the base's prefab name, 0 when empty.</summary>
    public int GetContent()
    {
        string content = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("content", "") : "";
        return content.Length == 0 ? 0 : content.GetStableHashCode();
    }

    /// <summary>Game seconds the base has fermented, -1 when empty.</summary>
    public double GetFermentationTime()
    {
        if (GetContent() == 0)
        {
            return -1.0;
        }
        long start = m_nview.GetZDO().GetLong("startTime", 0L);
        return (ZNet.instance.GetTime().Ticks - start) / (double)TimeSpan.TicksPerSecond;
    }

    /// <summary>Whether the item is one of its bases.</summary>
    public bool IsItemAllowed(ItemDrop.ItemData item)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Fills an empty fermenter with the base whose prefab name has that stable hash.</summary>
    public void RPC_AddItem(long sender, int itemHash, bool cheated)
    {
        if (!m_nview.IsOwner() || GetContent() != 0)
        {
            return;
        }
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name.GetStableHashCode() == itemHash)
            {
                m_nview.GetZDO().Set("content", conversion.m_from.gameObject.name);
                m_nview.GetZDO().Set("startTime", ZNet.instance.GetTime().Ticks);
                return;
            }
        }
    }

    /// <summary>Empties a fermenter whose brew is done; its mead comes out at the output point after the tap delay.</summary>
    public void RPC_Tap(long sender)
    {
        if (!m_nview.IsOwner() || GetContent() == 0 || GetFermentationTime() <= m_fermentationDuration)
        {
            return;
        }
        string content = m_nview.GetZDO().GetString("content", "");
        m_nview.GetZDO().Set("content", "");
        m_nview.GetZDO().Set("startTime", 0L);
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_to != null && conversion.m_from.gameObject.name == content)
            {
                m_tapped = conversion;
                m_tappedAt = Time.time;
                return;
            }
        }
    }
}
