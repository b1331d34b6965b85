// Stand-in for the game's Floating: only its static liquid-level query, read from ZoneSystem's ponds and sea level.
using UnityEngine;

public class Floating : MonoBehaviour
{
    /// <summary>The water's height at p: a pond's surface where a pond is, else the sea level.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null)
        {
            return -10000f;
        }
        ZoneSystem.Pond pond = zones.FindPond(p);
        return pond != null ? pond.m_level : zones.m_waterLevel;
    }
}
