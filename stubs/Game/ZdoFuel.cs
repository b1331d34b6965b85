// Stand-in for what the game's burners (Fireplace, ShieldGenerator, CookingStation, Smelter) share: fuel in the ZDO, burnt down over game time and added one at a time.
using System;
using UnityEngine;

public static class ZdoFuel
{
    /// <summary>The fuel in the ZDO; empty when none is set or there is no valid ZDO.</summary>
    public static float Get(ZNetView nview, float empty)
    {
        return nview != null && nview.IsValid() ? nview.GetZDO().GetFloat(ZDOVars.s_fuel, empty) : empty;
    }

    /// <summary>Moves the time kept under the key on to now. False the first time (no time kept yet); else the game seconds since.</summary>
    public static bool Elapsed(ZDO zdo, string key, out float seconds)
    {
        long now = ZNet.instance.GetTime().Ticks;
        long last = zdo.GetLong(key, 0L);
        zdo.Set(key, now);
        seconds = last == 0L ? 0f : (float)((now - last) / (double)TimeSpan.TicksPerSecond);
        return last != 0L;
    }

    /// <summary>Takes what was burnt off the fuel, down to no less than 0.</summary>
    public static void Burn(ZDO zdo, float fuel, float burnt)
    {
        zdo.Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - burnt));
    }

    /// <summary>On the owner of a burner that takes fuel, adds one fuel while a whole one still fits.</summary>
    public static void AddOne(ZNetView nview, bool takesFuel, float fuel, float maxFuel)
    {
        if (!nview.IsOwner() || !takesFuel || fuel > maxFuel - 1f)
        {
            return;
        }
        nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(maxFuel, fuel + 1f));
    }
}
