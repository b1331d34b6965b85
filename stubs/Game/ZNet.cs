// Stand-in for the game's ZNet: the network's clock; the one local peer is the server.
using System;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    /// <summary>The moment the world started; world time counts from here.</summary>
    public static readonly DateTime s_epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static ZNet instance { get; private set; }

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

    /// <summary>The epoch plus the seconds the world has run.</summary>
    public DateTime GetTime() => s_epoch.AddTicks((long)(Time.timeAsDouble * TimeSpan.TicksPerSecond));
}
