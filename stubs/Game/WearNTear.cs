// Stand-in for the game's WearNTear: a building piece's health, kept in its ZDO, lowered by hits and restored by repair.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    private const string RepairRpc = "RPC_Repair";

    /// <summary>Full health.</summary>
    public float m_health = 100f;

    public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register(RepairRpc, RPC_Repair);
        }
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    public static List<WearNTear> GetAllInstances()
    {
        return s_allInstances;
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    /// <summary>Health as a share of full health, 0 to 1.</summary>
    public float GetHealthPercentage()
    {
        return m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 1f;
    }

    /// <summary>Lowers health by the hit's total damage; the piece is destroyed at 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        float damage = hit.GetTotalDamage();
        if (damage <= 0f)
        {
            return;
        }
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>Asks the piece's owner to restore full health; false when there was nothing to repair.</summary>
    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health)
        {
            return false;
        }
        m_nview.InvokeRPC(RepairRpc);
        return true;
    }

    public void RPC_Repair(long sender)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }
}
