// Stand-in for the game's TreeLog: a felled log with health in its ZDO; chopped up it leaves its wood and any smaller logs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;

    /// <summary>Stacks dropped along the log when it breaks (its wood).</summary>
    public List<ItemDrop.ItemData> m_dropWhenDestroyed = new List<ItemDrop.ItemData>();

    /// <summary>The smaller log it splits into, one at each of the sub-log points.</summary>
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];

    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    }

    /// <summary>Only a hit of a high enough tool tier counts, by its chop damage.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f)
        {
            return;
        }
        float health = GetHealth() - hit.m_damage.m_chop;
        m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
        if (health <= 0f)
        {
            Break();
        }
    }

    private void Break()
    {
        if (m_subLogPrefab != null)
        {
            foreach (Transform point in m_subLogPoints)
            {
                Instantiate(m_subLogPrefab, point.position, point.rotation);
            }
        }
        for (int i = 0; i < m_dropWhenDestroyed.Count; i++)
        {
            ItemDrop.ItemData item = m_dropWhenDestroyed[i];
            // Spread along the log, a little to its side.
            Vector3 along = transform.forward * (i - (m_dropWhenDestroyed.Count - 1) * 0.5f) * 1.5f;
            ItemDrop.DropItem(item, item.m_stack, transform.position + along + transform.right * 0.8f + Vector3.up * 0.5f, Quaternion.identity);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
