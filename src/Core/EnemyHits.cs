using UnityEngine;

namespace DvergrWorkers.Core;

/// <summary>
/// Records, onto the thing that was hit, the moment it was attacked by an enemy and by whom,
/// and reads that back, so a worker can tell whether a fight is still going on.
/// </summary>
internal static class EnemyHits
{
    private const string TimeKey = "DW_EnemyHitTime";
    private const string AttackerKey = "DW_EnemyHitBy";

    public static void Record(Character victim, Character attacker)
    {
        var netView = victim.GetComponent<ZNetView>();

        // Only whoever owns the victim records anything.
        if (attacker == null || attacker.IsPlayer() || netView == null || !netView.IsValid() || !netView.IsOwner())
        {
            return;
        }

        // Only players and workers are tracked.
        if (!victim.IsPlayer() && !WorkerBrain.TryGet(victim.gameObject, out _))
        {
            return;
        }

        if (!BaseAI.IsEnemy(victim, attacker))
        {
            return;
        }

        ZDO zdo = netView.GetZDO();
        // Network time in ticks of 100 ns, so every client measures against the same clock.
        zdo.Set(TimeKey, ZNet.instance.GetTime().Ticks);
        zdo.Set(AttackerKey, attacker.m_name);
    }

    /// <summary>Whether this was hurt by an enemy within the given seconds, how long ago, and by whom.</summary>
    public static bool HurtRecently(Character victim, float seconds, out float secondsAgo, out string attacker)
    {
        secondsAgo = 0f;
        attacker = "";

        var netView = victim.GetComponent<ZNetView>();
        if (netView == null || !netView.IsValid())
        {
            return false;
        }

        // No owner check here: the record is shared, so anyone may read it.
        ZDO zdo = netView.GetZDO();
        long hitAt = zdo.GetLong(TimeKey);
        // Zero means no hit was ever recorded.
        if (hitAt == 0)
        {
            return false;
        }

        // E.g. hits 50,000,000 ticks ago give 5 seconds. secondsAgo and attacker are filled even
        // when the hit is older than the limit.
        secondsAgo = (float)System.TimeSpan.FromTicks(ZNet.instance.GetTime().Ticks - hitAt).TotalSeconds;
        attacker = zdo.GetString(AttackerKey);
        return secondsAgo <= seconds;
    }
}
