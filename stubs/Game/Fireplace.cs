// Stand-in for the game's Fireplace (fires, torches): fuel in its ZDO burning down over game time while it is on.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;

    /// <summary>Fuel a newly built fire starts with.</summary>
    public float m_startFuel = 1f;

    /// <summary>Game seconds one fuel lasts.</summary>
    public float m_secPerFuel = 600f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("RPC_AddFuel", RPC_AddFuel);
            if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) < 0f)
            {
                m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
            }
        }
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        if (!ZdoFuel.Elapsed(zdo, "lastTime", out float dt) || m_infiniteFuel || !IsOn() || m_secPerFuel <= 0f)
        {
            return;
        }
        float fuel = GetFuel();
        if (fuel > 0f)
        {
            ZdoFuel.Burn(zdo, fuel, dt / m_secPerFuel);
        }
    }

    public float GetFuel()
    {
        return ZdoFuel.Get(m_nview, 0f);
    }

    /// <summary>Switched on (the ZDO's state 1, the default) rather than put out.</summary>
    public bool IsOn()
    {
        return m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;
    }

    /// <summary>Adds one fuel while a whole one still fits.</summary>
    public void RPC_AddFuel(long sender)
    {
        ZdoFuel.AddOne(m_nview, m_canRefill, GetFuel(), m_maxFuel);
    }
}
