// Stand-in for the game's Pickable: a ripe crop (or anything picked by hand) that drops its item beside it when picked; picked state kept in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Pickable : MonoBehaviour, Interactable
{
    private const string PickRpc = "RPC_Pick";

    public GameObject m_itemPrefab;
    public int m_amount = 1;

    /// <summary>Above 0 it stays, picked, and grows back after this many minutes; at 0 it is removed once picked.</summary>
    public float m_respawnTimeMinutes;

    /// <summary>Mirrors the ZDO's picked flag.</summary>
    [NonSerialized]
    public bool m_picked;

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register(PickRpc, RPC_Pick);
            m_picked = m_nview.GetZDO().GetBool(ZDOVars.s_picked, false);
        }
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        m_picked = zdo.GetBool(ZDOVars.s_picked, false);
        if (m_picked && m_respawnTimeMinutes > 0f && m_nview.IsOwner())
        {
            long pickedAt = zdo.GetLong(ZDOVars.s_pickedTime, 0L);
            if ((ZNet.instance.GetTime().Ticks - pickedAt) / (double)TimeSpan.TicksPerSecond >= m_respawnTimeMinutes * 60.0)
            {
                zdo.Set(ZDOVars.s_picked, false);
                m_picked = false;
            }
        }
    }

    /// <summary>Picks it: its owner drops the item beside it.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_picked || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.InvokeRPC(PickRpc);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    public void RPC_Pick(long sender)
    {
        if (!m_nview.IsOwner() || m_picked)
        {
            return;
        }
        m_picked = true;
        m_nview.GetZDO().Set(ZDOVars.s_picked, true);
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
        ItemDrop drop = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = m_itemPrefab;
            Vector3 beside = transform.position + transform.right * 0.4f + Vector3.up * 0.3f;
            ItemDrop.DropItem(item, m_amount, beside, Quaternion.identity);
        }
        if (m_respawnTimeMinutes <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
