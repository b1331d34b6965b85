// Stand-in for the game's Smelter (kilns, smelters, furnaces, windmill, spinning wheel, refinery): fuel and an ore queue in its ZDO, turned into products over game time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";

    /// <summary>Null (or m_maxFuel 0) for a machine that burns nothing.</summary>
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 3;
    public int m_fuelPerProduct = 1;

    /// <summary>0 with no conversions: a fuel-only burner, which just burns one fuel each m_secPerProduct.</summary>
    public int m_maxOre = 10;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public Transform m_outputPoint;

    /// <summary>Keeps the products inside until emptied (RPC_EmptyProcessed) rather than dropping each at once.</summary>
    public bool m_spawnStack;

    /// <summary>Works only under a piece within 20 m above it.</summary>
    public bool m_requiresRoof;

    /// <summary>Driven by a windmill's sails. The stand-in's wind gives a constant power of 1, so it runs at the plain rate.</summary>
    public bool m_windmill;

    public ZNetView m_nview;

    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            m_nview.Register("RPC_EmptyProcessed", RPC_EmptyProcessed);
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

        if (m_conversion.Count == 0)
        {
            float fuel = GetFuel();
            if (fuel > 0f && m_secPerProduct > 0f)
            {
                ZdoFuel.Burn(zdo, fuel, dt / m_secPerProduct * Mathf.Max(1, m_fuelPerProduct));
            }
            return;
        }

        if (GetQueueSize() == 0 || (UsesFuel() && GetFuel() < m_fuelPerProduct) || (m_requiresRoof && !HasRoof()))
        {
            zdo.Set("accTime", 0f);
            return;
        }
        float power = 1f;
        float accumulated = zdo.GetFloat("accTime", 0f) + dt * power;
        while (accumulated >= m_secPerProduct)
        {
            if (GetQueueSize() == 0 || (UsesFuel() && GetFuel() < m_fuelPerProduct))
            {
                accumulated = 0f;
                break;
            }
            accumulated -= m_secPerProduct;
            string ore = Dequeue();
            if (UsesFuel())
            {
                zdo.Set(ZDOVars.s_fuel, GetFuel() - m_fuelPerProduct);
            }
            ItemConversion conversion = GetConversion(ore);
            if (conversion != null && conversion.m_to != null)
            {
                Produce(conversion.m_to.gameObject.name);
            }
        }
        zdo.Set("accTime", accumulated);
    }

    private bool UsesFuel()
    {
        return m_fuelItem != null && m_maxFuel > 0;
    }

    public float GetFuel()
    {
        return ZdoFuel.Get(m_nview, 0f);
    }

    /// <summary>Ore waiting to be processed.</summary>
    public int GetQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("queued", 0) : 0;
    }

    /// <summary>Products made and kept inside (m_spawnStack), waiting to be emptied.</summary>
    public int GetProcessedQueueSize()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("spawnAmount", 0) : 0;
    }

    /// <summary>Whether the item prefab of that name is one this machine processes.</summary>
    public bool IsItemAllowed(string itemName)
    {
        return GetConversion(itemName) != null;
    }

    private ItemConversion GetConversion(string itemName)
    {
        foreach (ItemConversion conversion in m_conversion)
        {
            if (conversion.m_from != null && conversion.m_from.gameObject.name == itemName)
            {
                return conversion;
            }
        }
        return null;
    }

    /// <summary>Queues one ore of an allowed kind while the queue is below its maximum.</summary>
    public void RPC_AddOre(long sender, string name, bool cheated)
    {
        if (!m_nview.IsOwner() || !IsItemAllowed(name))
        {
            return;
        }
        int count = GetQueueSize();
        if (count >= m_maxOre)
        {
            return;
        }
        m_nview.GetZDO().Set("item" + count, name);
        m_nview.GetZDO().Set("queued", count + 1);
    }

    /// <summary>Adds one fuel while a whole one still fits.</summary>
    public void RPC_AddFuel(long sender)
    {
        ZdoFuel.AddOne(m_nview, UsesFuel(), GetFuel(), m_maxFuel);
    }

    /// <summary>Drops the products kept inside at the output point.</summary>
    public void RPC_EmptyProcessed(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        int amount = GetProcessedQueueSize();
        if (amount > 0)
        {
            Spawn(m_nview.GetZDO().GetString("spawnOre", ""), amount);
        }
        m_nview.GetZDO().Set("spawnAmount", 0);
    }

    private string Dequeue()
    {
        ZDO zdo = m_nview.GetZDO();
        int count = GetQueueSize();
        string first = zdo.GetString("item0", "");
        for (int i = 1; i < count; i++)
        {
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        }
        zdo.Set("item" + (count - 1), "");
        zdo.Set("queued", count - 1);
        return first;
    }

    private void Produce(string product)
    {
        if (!m_spawnStack)
        {
            Spawn(product, 1);
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        int kept = GetProcessedQueueSize();
        string keptName = zdo.GetString("spawnOre", "");
        // One kind is kept at a time: a different product pushes out what is kept first.
        if (kept > 0 && keptName != product)
        {
            Spawn(keptName, kept);
            kept = 0;
        }
        zdo.Set("spawnOre", product);
        zdo.Set("spawnAmount", kept + 1);
    }

    private void Spawn(string prefabName, int amount)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null || amount <= 0)
        {
            return;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        Transform at = m_outputPoint != null ? m_outputPoint : transform;
        ItemDrop.DropItem(item, amount, at.position, at.rotation);
    }

    private bool HasRoof()
    {
        return Physics.Raycast(transform.position + Vector3.up * 3f, Vector3.up, 20f, LayerMask.GetMask("piece"));
    }
}
