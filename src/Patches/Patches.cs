/*
 * Harmony patches that change how game classes treat Dvergr workers and feed the mod's scene
 * registry. A character counts as a worker when WorkerBrain.TryGet finds a brain on its game
 * object. Non-workers fall through to vanilla behaviour in every patch. Damage patches record real
 * health loss, stop players from hurting workers and stop workers from damaging building pieces.
 * UpdateAI and NpcTalk.Update hand control to the brain. The Awake postfixes add each tree, log,
 * stump, pickable, plant and production station to the matching Scene collection as it is created.
 */
using DvergrWorkers.Core;
using HarmonyLib;
using UnityEngine;

namespace DvergrWorkers.Patches
{
    /// <summary>
    /// Harmony passes the value the Prefix writes to __state into the Postfix's __state for the
    /// same call, so the two compare health before and after ApplyDamage.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class Character_ApplyDamage_Patch
    {
        private static void Prefix(Character __instance, out float __state)
        {
            __state = __instance.GetHealth();
        }

        /// <summary>
        /// The 0.01 margin ignores tiny changes. For example, health 100 falling to 95 is recorded
        /// because 95 &lt; 99.99, while 100 falling to 99.995 is not. Hits that leave health
        /// unchanged are never recorded.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            // Only hits that actually lowered health are recorded.
            if (__instance.GetHealth() < __state - 0.01f)
            {
                EnemyHits.Record(__instance, hit.GetAttacker());
            }
        }
    }

    // Players cannot damage workers.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    internal static class Character_Damage_Patch
    {
        /// <summary>
        /// Returning false skips vanilla Damage entirely. This happens only when the target is a
        /// worker and the attacker is a Player. A hit with no attacker fails the "is Player" test,
        /// so it still lands.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            return !WorkerBrain.TryGet(__instance.gameObject, out _) || !(hit.GetAttacker() is Player);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class Character_GetHoverText_Patch
    {
        /// <summary>
        /// The whole vanilla hover text is replaced for workers, not added to.
        /// </summary>
        private static void Postfix(Character __instance, ref string __result)
        {
            if (WorkerBrain.TryGet(__instance.gameObject, out WorkerBrain brain))
            {
                __result = brain.GetHoverText();
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class Character_OnDeath_Patch
    {
        /// <summary>
        /// Running as a Prefix drops the cargo before vanilla death handling runs.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            if (WorkerBrain.TryGet(__instance.gameObject, out WorkerBrain brain))
            {
                brain.DropCargo();
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    internal static class MonsterAI_UpdateAI_Patch
    {
        /// <summary>
        /// When the brain's Tick returns true, vanilla UpdateAI is skipped and reported as handled
        /// through __result. If the character is not a worker, or Tick returns false, the monster
        /// AI runs as usual for that frame.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (WorkerBrain.TryGet(__instance.gameObject, out WorkerBrain brain) && brain.Tick(__instance, dt))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(NpcTalk), nameof(NpcTalk.Update))]
    internal static class NpcTalk_Update_Patch
    {
        /// <summary>
        /// For workers this prefix stands in for NpcTalk.Update: every path after the worker check
        /// returns false, so the vanilla method never runs for them.
        /// </summary>
        private static bool Prefix(NpcTalk __instance)
        {
            if (!WorkerBrain.TryGet(__instance.gameObject, out WorkerBrain brain))
            {
                return true;
            }

            // The say queue is processed before any early return, so lines already queued still
            // play while the worker is busy.
            __instance.UpdateSayQueue();
            // A working, sleeping or fighting worker does not turn to players.
            if (brain.IsWorking || brain.IsAsleep
                || __instance.m_monsterAI.GetTargetCreature() != null
                || __instance.m_monsterAI.GetStaticTarget() != null
                || !__instance.m_nview.IsValid())
            {
                return false;
            }

            // UpdateTarget chooses m_targetPlayer. With no player chosen there is nothing to face
            // or greet.
            __instance.UpdateTarget();
            if (!__instance.m_targetPlayer)
            {
                return false;
            }

            // Face the player only when wandering allows it and the worker has nearly stopped.
            if (__instance.m_nview.IsOwner() && brain.Wander.CanFacePlayer
                && __instance.m_character.GetVelocity().magnitude < 0.5f)
            {
                Vector3 dir = (__instance.m_targetPlayer.GetEyePoint() - __instance.m_character.GetEyePoint()).normalized;
                __instance.m_character.SetLookDir(dir, 0f);
            }

            // The greeting plays once, when a seen player comes within m_greetRange. The goodbye
            // plays once after a greeting, when the player is beyond m_byeRange. The m_didGreet
            // and m_didGoodbye flags keep each from repeating.
            if (__instance.m_seeTarget)
            {
                float distance = Vector3.Distance(__instance.m_targetPlayer.transform.position, __instance.transform.position);
                if (!__instance.m_didGreet && distance < __instance.m_greetRange)
                {
                    __instance.m_didGreet = true;
                    __instance.QueueSay(__instance.m_randomGreets, "Greet", __instance.m_randomGreetFX);
                }

                if (__instance.m_didGreet && !__instance.m_didGoodbye && distance > __instance.m_byeRange)
                {
                    __instance.m_didGoodbye = true;
                    __instance.QueueSay(__instance.m_randomGoodbye, "Greet", __instance.m_randomGoodbyeFX);
                }
            }
            return false;
        }
    }

    /// <summary>
    /// The method is named by string rather than nameof. Each tree is added to Scene.Trees as it
    /// wakes, so worker code can look trees up there.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "Awake")]
    internal static class TreeBase_Awake_Patch
    {
        private static void Postfix(TreeBase __instance)
        {
            Scene.Trees.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(TreeLog), "Awake")]
    internal static class TreeLog_Awake_Patch
    {
        private static void Postfix(TreeLog __instance)
        {
            Scene.Logs.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Destructible), "Awake")]
    internal static class Destructible_Awake_Patch
    {
        private static void Postfix(Destructible __instance)
        {
            // Only destructibles that Scene.IsStump accepts are kept; all others are ignored.
            if (Scene.IsStump(__instance))
            {
                Scene.Stumps.Add(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class Pickable_Awake_Patch
    {
        private static void Postfix(Pickable __instance)
        {
            Scene.Pickables.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Plant), "Awake")]
    internal static class Plant_Awake_Patch
    {
        private static void Postfix(Plant __instance)
        {
            Scene.Plants.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class Smelter_Awake_Patch
    {
        private static void Postfix(Smelter __instance)
        {
            Scene.Smelters.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class Fireplace_Awake_Patch
    {
        private static void Postfix(Fireplace __instance)
        {
            Scene.Fireplaces.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookingStation_Awake_Patch
    {
        private static void Postfix(CookingStation __instance)
        {
            Scene.CookingStations.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(SapCollector), "Awake")]
    internal static class SapCollector_Awake_Patch
    {
        private static void Postfix(SapCollector __instance)
        {
            Scene.SapCollectors.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class Fermenter_Awake_Patch
    {
        private static void Postfix(Fermenter __instance)
        {
            Scene.Fermenters.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(Beehive), "Awake")]
    internal static class Beehive_Awake_Patch
    {
        private static void Postfix(Beehive __instance)
        {
            Scene.Beehives.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class WearNTear_Damage_Patch
    {
        /// <summary>
        /// Building damage is blocked only when the attacker is a worker. Hits with no attacker are
        /// let through.
        /// </summary>
        private static bool Prefix(HitData hit)
        {
            Character attacker = hit.GetAttacker();
            return attacker == null || !WorkerBrain.TryGet(attacker.gameObject, out _);
        }
    }
}
