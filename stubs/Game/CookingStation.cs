// Stand-in for the game's CookingStation (oven, frost foundry): slots that turn an item into another over game time, optionally burning fuel; slots and fuel kept in its ZDO.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CookingStation : MonoBehaviour
{
    public string m_name = "CookingStation";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>One slot each; their number is the station's capacity.</summary>
    public Transform[] m_slots = new Transform[0];

    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;

    /// <summary>Game seconds one fuel lasts; fuel burns only while something cooks.</summary>
    public float m_secPerFuel = 2000f;

    /// <summary>Where finished items are put out.</summary>
    public Transform m_spawnPoint;

    public ZNetView m_nview;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register<Vector3, int>("RPC_RemoveDoneItem", RPC_RemoveDoneItem);
        }
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (!ZdoFuel.Elapsed(zdo, "startTime", out float dt) || dt <= 0f)
        {
            return;
        }

        bool cooking = false;
        for (int i = 0; i < m_slots.Length; i++)
        {
            cooking |= FromConversion(GetSlot(i)) != null;
        }
        if (!cooking)
        {
            return;
        }
        if (m_useFuel)
        {
            float fuel = GetFuel();
            if (fuel <= 0f)
            {
                return;
            }
            ZdoFuel.Burn(zdo, fuel, dt / m_secPerFuel);
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            ItemConversion conversion = FromConversion(GetSlot(i));
            if (conversion == null)
            {
                continue;
            }
            float cooked = zdo.GetFloat("slot" + i + "_time", 0f) + dt;
            if (cooked >= conversion.m_cookTime)
            {
                SetSlot(i, conversion.m_to.gameObject.name, 0f);
            }
            else
            {
                zdo.Set("slot" + i + "_time", cooked);
            }
        }
    }

    /// <summary>The item prefab name in a slot, "" when empty.</summary>
    public string GetSlot(int slot)
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("slot" + slot, "") : "";
    }

    /// <summary>The first empty slot, or -1.</summary>
    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            if (GetSlot(i) == "")
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>Whether a slot holds a finished item.</summary>
    public bool HaveDoneItem()
    {
        return DoneSlot() >= 0;
    }

    public float GetFuel()
    {
        return ZdoFuel.Get(m_nview, 0f);
    }

    /// <summary>Whether the item prefab of that name is one it cooks.</summary>
    public bool IsItemAllowed(string itemName)
    {
        return FromConversion(itemName) != null;
    }

    /// <summary>Puts an allowed item into the first free slot.</summary>
    public void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(itemName))
        {
            return;
        }
        int slot = GetFreeSlot();
        if (slot >= 0)
        {
            SetSlot(slot, itemName, 0f);
        }
    }

    /// <summary>Adds one fuel while a whole one still fits.</summary>
    public void RPC_AddFuel(long sender)
    {
        ZdoFuel.AddOne(m_nview, m_useFuel, GetFuel(), m_maxFuel);
    }

    /// <summary>Takes a finished item out of its slot and drops that many of it at the spawn point.</summary>
    public void RPC_RemoveDoneItem(long sender, Vector3 userPoint, int amount)
    {
        int slot = DoneSlot();
        if (!m_nview.IsOwner() || slot < 0)
        {
            return;
        }
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetSlot(slot));
        SetSlot(slot, "", 0f);
        if (prefab == null)
        {
            return;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        Transform at = m_spawnPoint != null ? m_spawnPoint : m_slots[slot];
        ItemDrop.DropItem(item, Mathf.Max(1, amount), at.position, at.rotation);
    }

    private int DoneSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            string item = GetSlot(i);
            foreach (ItemConversion conversion in m_conversion)
            {
                if (item != "" && conversion.m_to != null && conversion.m_to.gameObject.name == item)
                {
                    return i;
                }
            }
        }
        return -1;
    }

    private ItemConversion FromConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (itemName != "" && conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    private void SetSlot(int slot, string itemName, float cookTime)
    {
        m_nview.GetZDO().Set("slot" + slot, itemName);
        m_nview.GetZDO().Set("slot" + slot + "_time", cookTime);
    }
}
