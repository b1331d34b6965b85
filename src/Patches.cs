using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// A worker's brain may take over the monster AI's update; when it does, the game's
    /// own AI update is skipped.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class MonsterAI_UpdateAI_Patch
    {
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (WorkerBrain.TryGet(__instance.gameObject, out WorkerBrain brain)
                && brain.Tick(__instance, dt))
            {
                // Reporting true to the game's AI update keeps skipping it for as long as the
                // brain keeps handling the tick.
                __result = true;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Players cannot hurt workers.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_Patch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!WorkerBrain.TryGet(__instance.gameObject, out _))
                return true;

            // Only player attacks are blocked. Monsters and environmental damage still reach
            // workers.
            return !(hit.GetAttacker() is Player);
        }
    }

    /// <summary>
    /// A worker's hits do not damage building pieces.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class WearNTear_Damage_Patch
    {
        private static bool Prefix(HitData hit)
        {
            var attacker = hit.GetAttacker();
            // Hits with no attacker are never blocked.
            return attacker == null || !WorkerBrain.TryGet(attacker.gameObject, out _);
        }
    }

    /// <summary>
    /// For workers on duty or asleep, the game's own NpcTalk update is skipped and only
    /// the say-queue is worked.
    /// </summary>
    [HarmonyPatch(typeof(NpcTalk), nameof(NpcTalk.Update))]
    internal static class NpcTalk_Update_Patch
    {
        private static bool Prefix(NpcTalk __instance)
        {
            if (WorkerBrain.TryGet(__instance.gameObject, out var brain)
                && (brain.IsWorking || brain.IsAsleep))
            {
                // The say-queue is still worked while skipping, so queued lines continue to show.
                __instance.UpdateSayQueue();
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A killed worker drops what it was carrying.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_Patch
    {
        private static void Prefix(Character __instance)
        {
            // A prefix runs before the game's death handling, so the cargo is dropped while the
            // worker still exists.
            if (WorkerBrain.TryGet(__instance.gameObject, out WorkerBrain brain))
                brain.DropCargo();
        }
    }
}
