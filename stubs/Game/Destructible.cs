// Stand-in for the game's Destructible: a stump or a rock with health in its ZDO; broken it leaves its drops.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : Breakable
{
    /// <summary>Tree: a stump, hurt by chop damage. Default: a rock, hurt by pickaxe damage.</summary>
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 50f;

    /// <summary>Stacks dropped where it stood when it breaks.</summary>
    public List<ItemDrop.ItemData> m_dropWhenDestroyed = new List<ItemDrop.ItemData>();

    protected override float StartHealth => m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    protected override float DamageOf(HitData hit)
    {
        return m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe;
    }

    /// <summary>Drops its stacks where it stood.</summary>
    protected override void Break(HitData hit)
    {
        for (int i = 0; i < m_dropWhenDestroyed.Count; i++)
        {
            ItemDrop.ItemData item = m_dropWhenDestroyed[i];
            Vector3 offset = Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 0.8f;
            ItemDrop.DropItem(item, item.m_stack, transform.position + offset + Vector3.up * 0.5f, Quaternion.identity);
        }
        ZNetScene.instance.Destroy(gameObject);
    }
}
