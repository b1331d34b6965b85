// Stand-in for what the game's TreeBase, TreeLog and Destructible share: health in the ZDO, lowered by hits of a high enough tool tier, breaking at none left.
using UnityEngine;

/// <summary>
/// The health logic of TreeBase, TreeLog and Destructible. Each keeps its own m_health, its own Awake (the
/// plug-in patches Awake on each type) and what it leaves when it breaks.
/// </summary>
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public int m_minToolTier;

    public ZNetView m_nview;

    /// <summary>Its health before the first hit.</summary>
    protected abstract float StartHealth { get; }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, StartHealth) : StartHealth;
    }

    /// <summary>Only a hit of a high enough tool tier counts, by the damage of the kind that hurts it.</summary>
    public void Damage(HitData hit)
    {
        float damage = DamageOf(hit);
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier || damage <= 0f)
        {
            return;
        }
        float health = GetHealth() - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f)
        {
            Break(hit);
        }
    }

    /// <summary>The part of a hit's damage that hurts it: its chop damage unless overridden.</summary>
    protected virtual float DamageOf(HitData hit)
    {
        return hit.m_damage.m_chop;
    }

    /// <summary>Leaves what it leaves and is destroyed.</summary>
    protected abstract void Break(HitData hit);
}
