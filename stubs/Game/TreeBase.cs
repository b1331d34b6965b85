// Stand-in for the game's TreeBase: a standing tree with health in its ZDO; chopped down it leaves its log, its stump and its drops.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeBase : Breakable
{
    public float m_health = 200f;

    /// <summary>The log (a TreeLog) that falls when the tree is felled.</summary>
    public GameObject m_logPrefab;

    /// <summary>The stump (a Destructible of type Tree) left standing.</summary>
    public GameObject m_stubPrefab;

    /// <summary>Stacks dropped beside the tree when it falls (its seeds, resin...).</summary>
    public List<ItemDrop.ItemData> m_dropWhenDestroyed = new List<ItemDrop.ItemData>();

    protected override float StartHealth => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Falls the way the hit went: its stump, its log and its drops stay.</summary>
    protected override void Break(HitData hit)
    {
        Vector3 direction = hit.m_dir;
        Vector3 foot = transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f)
        {
            direction = transform.forward;
            direction.y = 0f;
        }
        direction.Normalize();
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, foot, transform.rotation);
        }
        if (m_logPrefab != null)
        {
            // The log lies where the trunk fell: its middle half a log's length from the stump.
            Instantiate(m_logPrefab, foot + direction * 4.5f, Quaternion.LookRotation(direction));
        }
        for (int i = 0; i < m_dropWhenDestroyed.Count; i++)
        {
            ItemDrop.ItemData item = m_dropWhenDestroyed[i];
            Vector3 offset = Quaternion.Euler(0f, 90f + i * 60f, 0f) * direction * 1.2f;
            ItemDrop.DropItem(item, item.m_stack, foot + offset + Vector3.up * 0.5f, Quaternion.identity);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
