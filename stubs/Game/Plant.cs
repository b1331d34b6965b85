// Stand-in for the game's Plant: a sapling that grows over game time into one of its grown prefabs, given room, the right biome and (where needed) cultivated ground.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Plant : MonoBehaviour
{
    /// <summary>Every plant in the world, for the room check.</summary>
    public static List<Plant> s_instances = new List<Plant>();

    public string m_name = "Plant";

    /// <summary>Game seconds it takes to grow: a value between these, fixed per plant.</summary>
    public float m_growTime = 240f;
    public float m_growTimeMax = 300f;

    public GameObject[] m_grownPrefabs = new GameObject[0];

    /// <summary>Room it needs free of other plants and obstacles.</summary>
    public float m_growRadius = 0.5f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;

    /// <summary>Above 0 for plants hanging from something (none here).</summary>
    public float m_attachDistance;

    public ZNetView m_nview;

    /// <summary>Why it is not growing, as of the last check.</summary>
    [NonSerialized]
    public Status m_status = Status.Healthy;

    [NonSerialized]
    public float m_nextCheck;

    public enum Status
    {
        Healthy,
        NotEnoughSpace,
        WrongBiome,
        NotCultivated,
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) == 0L)
        {
            m_nview.GetZDO().Set(ZDOVars.s_plantTime, ZNet.instance.GetTime().Ticks);
        }
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Time.time < m_nextCheck)
        {
            return;
        }
        m_nextCheck = Time.time + 1f;
        m_status = CheckStatus();
        if (m_status == Status.Healthy && TimeSincePlanted() >= GetGrowTime())
        {
            Grow();
        }
    }

    public double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L);
        return planted == 0L ? 0.0 : (ZNet.instance.GetTime().Ticks - planted) / (double)TimeSpan.TicksPerSecond;
    }

    /// <summary>The game seconds this plant needs, picked once from its planting time.</summary>
    public float GetGrowTime()
    {
        return Mathf.Lerp(m_growTime, m_growTimeMax, (float)Chance().NextDouble());
    }

    /// <summary>How far it has grown and, when it is not growing, why (for the host's listing).</summary>
    public string GetGrowthText()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return "gone";
        }
        float share = Mathf.Clamp01((float)(TimeSincePlanted() / Mathf.Max(1f, GetGrowTime())));
        string growth = Mathf.RoundToInt(share * 100f) + "% grown";
        return m_status == Status.Healthy ? growth : growth + ", not growing: " + m_status;
    }

    public Status CheckStatus()
    {
        Vector3 p = transform.position;
        if ((Heightmap.FindBiome(p) & m_biome) == Heightmap.Biome.None)
        {
            return Status.WrongBiome;
        }
        if (m_needCultivatedGround)
        {
            Heightmap heightmap = Heightmap.FindHeightmap(p);
            if (heightmap == null || !heightmap.IsCultivated(p))
            {
                return Status.NotCultivated;
            }
        }
        foreach (Plant other in s_instances)
        {
            if (other != this && other != null && other.gameObject.activeInHierarchy && Utils.DistanceXZ(other.transform.position, p) < m_growRadius)
            {
                return Status.NotEnoughSpace;
            }
        }
        // Trees, stumps, rocks and buildings within its radius (the sphere sits just above flat ground).
        if (Physics.CheckSphere(p + Vector3.up * (m_growRadius + 0.3f), m_growRadius, LayerMask.GetMask("Default", "static_solid", "piece")))
        {
            return Status.NotEnoughSpace;
        }
        return Status.Healthy;
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length == 0)
        {
            return;
        }
        System.Random chance = Chance();
        chance.NextDouble();
        GameObject grown = m_grownPrefabs[chance.Next(m_grownPrefabs.Length)];
        Instantiate(grown, transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    private System.Random Chance()
    {
        long planted = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, 0L) : 0L;
        return new System.Random(unchecked((int)planted ^ (int)(planted >> 32)));
    }
}
