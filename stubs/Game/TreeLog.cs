// Stand-in for the game's TreeLog: a felled log with health in its ZDO; chopped up it leaves its wood and any smaller logs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TreeLog : Breakable
{
    public float m_health = 100f;

    /// <summary>Stacks dropped along the log when it breaks (its wood).</summary>
    public List<ItemDrop.ItemData> m_dropWhenDestroyed = new List<ItemDrop.ItemData>();

    /// <summary>The smaller log it splits into, one at each of the sub-log points.</summary>
    public GameObject m_subLogPrefab;
    public Transform[] m_subLogPoints = new Transform[0];

    protected override float StartHealth => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// <summary>Splits into its smaller logs and drops its wood.</summary>
    protected override void Break(HitData hit)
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
