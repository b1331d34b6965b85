// Stand-in for the game's EnvMan: the time of day, advancing with game time (a day lasts 1800 s).
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public float m_dayLengthSec = 1800f;

    /// <summary>Seconds added to game time to give the time of day; SetTimeOfDay sets it.</summary>
    public double m_timeOffset = 1800.0 * 10.0 / 24.0;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Sets the clock to that hour (0-24); it runs on from there.</summary>
    public void SetTimeOfDay(float hour)
    {
        double wanted = Mathf.Repeat(hour, 24f) / 24.0 * m_dayLengthSec;
        m_timeOffset = wanted - Time.timeAsDouble % m_dayLengthSec;
    }

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction()
    {
        double t = (Time.timeAsDouble + m_timeOffset) % m_dayLengthSec;
        if (t < 0.0)
        {
            t += m_dayLengthSec;
        }
        return (float)(t / m_dayLengthSec);
    }

    /// <summary>Night is 22:00 to 05:00.</summary>
    public static bool IsNight()
    {
        if (instance == null)
        {
            return false;
        }
        float hour = instance.GetDayFraction() * 24f;
        return hour >= 22f || hour < 5f;
    }
}
