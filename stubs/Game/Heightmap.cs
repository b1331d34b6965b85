// Stand-in for the game's Heightmap: the one terrain of the flat world, its biome, and where it is cultivated or paved.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        AshLands = 32,
    }

    /// <summary>A disc of ground (horizontal distance from the centre).</summary>
    public struct Disc
    {
        public Vector3 m_centre;
        public float m_radius;

        public bool Contains(Vector3 p) => Utils.DistanceXZ(p, m_centre) <= m_radius;
    }

    public static List<Heightmap> s_heightmaps = new List<Heightmap>();

    /// <summary>The whole world is one biome.</summary>
    public Biome m_biome = Biome.Meadows;

    [NonSerialized] public List<Disc> m_cultivated = new List<Disc>();
    [NonSerialized] public List<Disc> m_paved = new List<Disc>();

    public void Awake()
    {
        s_heightmaps.Add(this);
    }

    public void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>The terrain covers the whole world, so any point finds the first (only) heightmap.</summary>
    public static Heightmap FindHeightmap(Vector3 point)
    {
        foreach (Heightmap heightmap in s_heightmaps)
        {
            if (heightmap != null)
            {
                return heightmap;
            }
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        Heightmap heightmap = FindHeightmap(point);
        return heightmap != null ? heightmap.GetBiome(point) : Biome.None;
    }

    /// <summary>Cultivates the ground within radius of the centre, as the Cultivator does (the host's `cultivate`).</summary>
    public static void Cultivate(Vector3 centre, float radius)
    {
        FindHeightmap(centre)?.m_cultivated.Add(new Disc { m_centre = centre, m_radius = radius });
    }

    public Biome GetBiome(Vector3 point) => m_biome;

    public bool IsCultivated(Vector3 worldPos) => InAny(m_cultivated, worldPos);

    public bool IsPaved(Vector3 worldPos) => InAny(m_paved, worldPos);

    /// <summary>
    /// r = open dirt (1 unless cultivated or paved), g = cultivated, b = paved, a = 1.
    /// Paving wins over cultivation where both were made.
    /// </summary>
    public Color GetPaintMask(Vector3 worldPos)
    {
        bool paved = IsPaved(worldPos);
        bool cultivated = !paved && IsCultivated(worldPos);
        return new Color(paved || cultivated ? 0f : 1f, cultivated ? 1f : 0f, paved ? 1f : 0f, 1f);
    }

    /// <summary>Open ground grows vegetation (1); cultivated or paved ground does not (0).</summary>
    public float GetVegetationMask(Vector3 worldPos) => IsPaved(worldPos) || IsCultivated(worldPos) ? 0f : 1f;

    public static bool InAny(List<Disc> discs, Vector3 p)
    {
        foreach (Disc disc in discs)
        {
            if (disc.Contains(p))
            {
                return true;
            }
        }
        return false;
    }
}
