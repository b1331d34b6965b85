// Stand-in for the game's ShieldGenerator: fuel in its ZDO (its default fuel until first set), burning down over game time.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    /// <summary>Every shield generator in the world (added at Start, removed in OnDestroy).</summary>
    public static List<ShieldGenerator> m_instances = new List<ShieldGenerator>();

    public string m_name = "ShieldGenerator";
    public ItemDrop[] m_fuelItems = new ItemDrop[0];
    public int m_maxFuel = 10;

    /// <summary>The fuel it counts as holding before any is put in.</summary>
    public float m_defaultFuel = 1f;

    /// <summary>Game seconds one fuel lasts (the stand-in's shield burns with time, not with hits).</summary>
    public float m_secPerFuel = 900f;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        }
    }

    public void Start()
    {
        m_instances.Add(this);
    }

    public void OnDestroy()
    {
        m_instances.Remove(this);
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        bool elapsed = ZdoFuel.Elapsed(zdo, "lastTime", out float dt);
        float fuel = GetFuel();
        if (!elapsed || fuel <= 0f || m_secPerFuel <= 0f)
        {
            return;
        }
        ZdoFuel.Burn(zdo, fuel, dt / m_secPerFuel);
    }

    public float GetFuel()
    {
        return ZdoFuel.Get(m_nview, m_defaultFuel);
    }

    /// <summary>Adds one fuel while a whole one still fits.</summary>
    public void RPC_AddFuel(long sender)
    {
        ZdoFuel.AddOne(m_nview, true, GetFuel(), m_maxFuel);
    }
}
