using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using DvergrWorkers.Roles.Farmer;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers.Roles.Woodcutter
{
    // Fells trees, trims leftover stumps and gathers logs and loose branch
    // drops for delivery.
    //
    // The worker picks visible targets inside its Job Area, walks up to them,
    // has its character face the target, performs a bounded windup, deals one
    // hit through IDestructible or requests ownership/pickup for a drop, then
    // picks again. Unreachable targets are dropped for the round; targets with
    // no route yet enter a short local cooldown so the tick cannot poll the same
    // unchanged choice every frame. Carried wood is delivered through the shared
    // Logistics route into the Output Chest.
    public class WoodcutterWorker : WorkerBrain
    {
        /// <summary>
        /// Each tick runs exactly one phase, and every phase that finds its target gone returns to
        /// Plan.
        /// </summary>
        private enum Phase { Plan, Walk, Windup, Recover, Pickup, Deliver }
        private enum TargetKind { Tree, Stump, Log, Drop }

        private const float WindupTime = 0.5f;
        private const float RecoverTime = 1f;      // pause between swings
        private const float PickupTimeout = 3f;
        /// <summary>
        /// With 2 here, a load goes out once 2 or fewer slots are empty; Plan aborts only at 0
        /// empty slots with no wood carried.
        /// </summary>
        private const int FullSlots = 2;           // head back with this many free slots left
        /// <summary>
        /// The bias is added to the straight-line distance. A log 10 m away scores 4 and beats a
        /// tree 5 m away; a stump 3 m away scores 15 and loses to a tree 14 m away.
        /// </summary>
        private const float CleanupBonus = 6f;     // stumps/loose logs count as this much closer
        private const float StumpPenalty = 12f;
        /// <summary>
        /// Seconds, compared against Time.time, that a target with no route stays out of
        /// ChooseTarget.
        /// </summary>
        private const float RetryTargetAfter = 15f;
        private const float MoreTreesDelay = 15f;

        // Item names that count as wood.
        private static readonly HashSet<string> WoodItems = new HashSet<string>
        {
            "$item_wood", "$item_finewood", "$item_corewood", "$item_elderbark",
            "$item_yggdrasilwood", "$item_resin", "$item_feathers",
        };

        // Tree seeds are wood too: the Woodcutter collects and
        // delivers them between its felling loops. The set is taken from the
        // plant catalogue.
        private static HashSet<string> _treeSeeds;
        /// <summary>
        /// Only BeginRound clears this, so an unreachable or unpickable target stays excluded for
        /// the rest of the round.
        /// </summary>
        private readonly HashSet<GameObject> _failed = new HashSet<GameObject>();
        /// <summary>
        /// These are expiry times. Old entries stay until BeginRound but are ignored once Time.time
        /// passes them.
        /// </summary>
        private readonly Dictionary<GameObject, float> _skipUntil = new Dictionary<GameObject, float>();
        internal override WorkerRole Role => WorkerRoles.Woodcutter;

        private Phase _phase;
        private TargetKind _kind;
        private GameObject _target;
        private float _timer;
        private bool _deliverFirst;

        private int _treesChopped;
        private int _stumpsCleared;

        // How much this round's delivery moved, and what the last round moved,
        // for the Idle note.
        private int _deliveredThisRound;
        private int _deliveredLastRound;

        // The worker is carrying wood it cannot store in its Output Chest or its
        // inventory, and no Removal Area to route to. That wood is not a stop
        // (BeginDeposit returns false either way) -- so unless chopping new
        // timber is also refused, Plan picks a tree, walks out, fells it, the
        // new log cannot be picked up and the next round's Plan begins another
        // deposit that fails the same way: the log ping-pongs forever. Once set
        // this round, the worker keeps what it already has and stops gathering.
        // It is per round (reset in BeginRound) so a Removal Area added
        // mid-round can still send the leftovers out.
        private bool _deliveryBlocked;

        protected override void Awake()
        {
            base.Awake();
            // This is called here as well as lazily from IsWood, so the role's Produces set holds
            // the seed names as soon as any Woodcutter exists.
            TreeSeeds();
        }

        // Between rounds the idle line says how much was delivered, when there
        // is something to say.
        protected override string IdleStatus() =>
            _deliveredLastRound > 0
                ? Text.Of("$dw_status_idle_delivered_wood", _deliveredLastRound)
                : "$dw_status_idle";

        protected override void OnRoundEnded(bool finished)
        {
            _target = null;
            // This round's total moves over for IdleStatus; BeginRound resets the running count.
            _deliveredLastRound = _deliveredThisRound;
        }

        private static bool IsWood(ItemDrop.ItemData item) =>
            item != null && (WoodItems.Contains(item.m_shared.m_name) || TreeSeeds().Contains(item.m_shared.m_name));

        // Tree seed names, resolved once from the plant catalogue and added to
        // what the Woodcutter role produces.
        private static HashSet<string> TreeSeeds()
        {
            // The set is static and filled once, shared by every worker, so Produces is extended
            // only on the first call.
            if (_treeSeeds == null)
            {
                _treeSeeds = Farmer.PlantCatalogue.TreeSeedNames;
                WorkerRoles.Woodcutter.Produces.UnionWith(_treeSeeds);
            }
            return _treeSeeds;
        }

        private bool CarryingWood()
        {
            foreach (var item in Logistics.Carried.GetAllItems())
                if (IsWood(item)) return true;
            return false;
        }

        protected override bool BeginRound()
        {
            _failed.Clear();
            _skipUntil.Clear();
            _deliveryBlocked = false;
            _treesChopped = 0;
            _stumpsCleared = 0;
            _deliveredThisRound = 0;
            _target = null;

            // Wood left from an earlier round is delivered first. A round also starts with no
            // trees in reach while wood is still carried.
            _deliverFirst = CarryingWood();
            if (!_deliverFirst && !ChooseTarget(out _, out _))
            {
                // This stops IdleStatus reporting an earlier round's delivery next to the no-trees
                // note.
                _deliveredLastRound = 0;
                IdleNote = "$dw_status_no_trees";
                return false;
            }

            // The axe stays equipped for the whole round.
            Equipment.EquipTool();

            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Woodcutter round started");
            return true;
        }

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan:
                    return Plan();

                case Phase.Walk:
                    return Walk(dt);

                case Phase.Windup:
                    Ai.StopMoving();
                    Face();
                    _timer -= dt;
                    if (_timer <= 0f)
                    {
                        Swing();
                        _phase = Phase.Recover;
                        _timer = RecoverTime;
                    }
                    return true;

                case Phase.Recover:
                    Ai.StopMoving();
                    _timer -= dt;
                    if (_timer <= 0f)
                    {
                        // A target counts toward its quota once, when it stops being active after
                        // a swing, not per hit. Logs have no quota and are not counted.
                        if (!IsAlive(_target))
                        {
                            if (_kind == TargetKind.Tree) _treesChopped++;
                            else if (_kind == TargetKind.Stump) _stumpsCleared++;
                            _target = null;
                            _phase = Phase.Plan;
                        }
                        else
                        {
                            _phase = Phase.Windup;
                            _timer = WindupTime;
                        }
                    }
                    return true;

                case Phase.Pickup:
                    return PickUp(dt);

                case Phase.Deliver:
                    return Deliver(dt);
            }
            // An unknown phase ends the task.
            return false;
        }

        // ----- picking the next target ----------------------------------------

        private bool Plan()
        {
            var inventory = Logistics.Carried;
            var carrying = CarryingWood();

            // Nothing to carry in on a full load and nothing to carry out.
            if (!carrying && inventory.GetEmptySlots() == 0) return Abort("$dw_reason_inventory_full");

            // Deliver once only a few free slots are left, or first thing in the round.
            var needsDelivery = inventory.GetEmptySlots() <= FullSlots;
            // The first-thing delivery is skipped once the round is blocked. A near-full load
            // still tries, and then canWait is false, so a failure aborts.
            if (carrying && (needsDelivery || (_deliverFirst && !_deliveryBlocked)))
            {
                _deliverFirst = false;
                return StartDelivery(!needsDelivery);
            }

            if (ChooseTarget(out var target, out var kind))
            {
                if (Navigator.Begin(target.name, point => ReachPoint(target, kind, point), rememberFailure: true))
                {
                    _target = target;
                    _kind = kind;
                    _phase = Phase.Walk;
                    SetStatus(kind == TargetKind.Tree ? "$dw_status_walking_to_tree"
                            : kind == TargetKind.Stump ? "$dw_status_walking_to_stump"
                            : kind == TargetKind.Log ? "$dw_status_walking_to_log"
                            : "$dw_status_collecting_wood");
                }
                else
                {
                    // No route to it from here and now (blocked) -- forget it for a
                    // while rather than pick it again this frame. Not _failed: it
                    // can open up once something in the way is chopped. A second
                    // failure has the navigator remember the spot as unreachable.
                    DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to " + target.name + " yet, trying others first");
                    _skipUntil[target] = Time.time + RetryTargetAfter;
                }
                return true;
            }

            // No target is left but wood is carried: a last delivery with no waiting, so a failure
            // ends the round with the reason.
            if (carrying)
                return StartDelivery(false);

            // When the round's tree quota was met, more trees may still be
            // standing: look again shortly.
            var quotaMet = _treesChopped >= WorkerConfig.TreesPerRound.Value;
            // The quota is read before EndRound so the restart decision uses this round's count.
            EndRound(finished: true);

            if (quotaMet) StartNextRoundWithin(MoreTreesDelay);

            return false;
        }

        private bool ChooseTarget(out GameObject target, out TargetKind kind)
        {
            var from = transform.position;
            var tier = Equipment.ToolTier;
            target = null;
            kind = TargetKind.Tree;
            // The first usable candidate always wins. Ties keep the earlier one, since a score
            // equal to best is rejected, so the order of the loops below breaks ties: logs, drops,
            // stumps, trees.
            var best = float.MaxValue;

            foreach (var log in Scene.Logs.All)
                Consider(log.gameObject, TargetKind.Log, log.m_minToolTier <= tier, from, -CleanupBonus,
                    ref best, ref target, ref kind);

            foreach (var drop in ItemDrop.s_instances)
                if (drop != null && IsWood(drop.m_itemData))
                    Consider(drop.gameObject, TargetKind.Drop, true, from, -CleanupBonus,
                        ref best, ref target, ref kind);

            // Stumps and trees drop out once their quota is met or this round's delivery is
            // blocked; logs and wood drops are always considered.
            if (!_deliveryBlocked && _stumpsCleared < WorkerConfig.StumpsPerRound.Value)
                foreach (var stump in Scene.Stumps.All)
                    Consider(stump.gameObject, TargetKind.Stump, stump.m_minToolTier <= tier, from, StumpPenalty,
                        ref best, ref target, ref kind);

            if (!_deliveryBlocked && _treesChopped < WorkerConfig.TreesPerRound.Value)
                foreach (var tree in Scene.Trees.All)
                    Consider(tree.gameObject, TargetKind.Tree, tree.m_minToolTier <= tier, from, 0f,
                        ref best, ref target, ref kind);

            return target != null;
        }

        // Trees and stumps are approached at their foot, aimed at most 2 m above
        // it; logs and drops at the closest point on their colliders.
        private static Vector3 ReachPoint(GameObject target, TargetKind kind, Vector3 from)
        {
            if (kind == TargetKind.Tree || kind == TargetKind.Stump)
            {
                var collar = target.transform.position;
                // Example: tree base at y 10. A worker at y 13 aims at 12, and a worker at y 8
                // aims at 10.
                collar.y = Mathf.Clamp(from.y, collar.y, collar.y + 2f);
                return collar;
            }

            return WorkerNavigator.ClosestPointOnColliders(target, from);
        }

        private void Consider(GameObject go, TargetKind candidateKind, bool usable, Vector3 from, float bias,
            ref float best, ref GameObject target, ref TargetKind kind)
        {
            // Not usable means the equipped tool tier is below the target's minimum.
            if (!usable) return;
            if (!IsAlive(go) || _failed.Contains(go)) return;
            if (!InJobArea(go.transform.position)) return;
            if (_skipUntil.TryGetValue(go, out var until) && Time.time < until) return;

            // A negative bias can push the score below zero, which still compares normally.
            var score = Vector3.Distance(go.transform.position, from) + bias;
            if (score >= best) return;

            best = score;
            target = go;
            kind = candidateKind;
        }

        /// <summary>
        /// A destroyed Unity object compares equal to null, so this covers both destroyed and
        /// deactivated targets.
        /// </summary>
        private static bool IsAlive(GameObject go) => go != null && go.activeInHierarchy;

        // ----- stopping for the rest of the day -------------------------------

        // The task cannot continue: the round ends now with the reason as the
        // idle note.
        private bool Abort(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo("Woodcutter stopping: " + Text.Show(reason));
            IdleNote = reason;
            EndRound(finished: false);
            // Returning false ends the task in RunTask.
            return false;
        }

        // ----- walking ---------------------------------------------------------

        private bool Walk(float dt)
        {
            if (!IsAlive(_target))
            {
                _target = null;
                _phase = Phase.Plan;
                return true;
            }

            var result = Navigator.Step(dt);
            // CloseEnough is treated the same as InReach.
            if (result == NavResult.InReach || result == NavResult.CloseEnough)
            {
                if (_kind == TargetKind.Drop)
                {
                    _phase = Phase.Pickup;
                    // Here the timer counts up from zero toward PickupTimeout.
                    _timer = 0f;
                    SetStatus("$dw_status_collecting_wood");
                }
                else
                {
                    _phase = Phase.Windup;
                    _timer = WindupTime;
                    SetStatus(_kind == TargetKind.Tree ? "$dw_status_chopping_tree" : _kind == TargetKind.Stump ? "$dw_status_clearing_stump" : "$dw_status_chopping_log");
                }
            }
            else if (result == NavResult.Failed)
            {
                // The target cannot be reached. Drop it and pick again rather
                // than stand there for the rest of the day.
                _failed.Add(_target);
                _target = null;
                _phase = Phase.Plan;
            }

            return true;
        }

        private void Face()
        {
            if (!IsAlive(_target)) return;
            var to = _target.transform.position - transform.position;
            // The vertical offset is dropped so the character turns only around the vertical axis.
            to.y = 0f;
            // Within 0.1 m horizontally the direction is undefined, so the current facing is kept.
            if (to.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(to.normalized, 0f);
                Ai.LookTowards(to);
            }
        }

        private void Swing()
        {
            if (!IsAlive(_target)) return;

            var tool = Equipment.Tool;
            var to = _target.transform.position - transform.position;
            to.y = 0f;
            var hit = new HitData
            {
                m_damage = tool != null ? tool.GetDamage() : new HitData.DamageTypes { m_chop = 20f },
                m_toolTier = (short)Equipment.ToolTier,
                m_point = WorkerNavigator.ClosestPointOnColliders(_target, Character.GetEyePoint()),
                m_dir = to.normalized
            };
            hit.SetAttacker(Character);

            _target.GetComponent<IDestructible>()?.Damage(hit);
            Animation.PlaySwing();
        }

        // ----- pickup and delivery ---------------------------------------------

        private bool PickUp(float dt)
        {
            var drop = IsAlive(_target) ? _target.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                _target = null;
                _phase = Phase.Plan;
                return true;
            }

            // Ownership is requested every tick until the pickup succeeds or 3 seconds pass.
            drop.RequestOwn();
            if (Humanoid.Pickup(_target, false, false))
            {
                Animation.PlayPickup();
                _target = null;
                _phase = Phase.Plan;
                return true;
            }

            _timer += dt;
            // After PickupTimeout seconds of failed attempts, the drop is excluded for the round.
            if (_timer > PickupTimeout)
            {
                _failed.Add(_target);
                _target = null;
                _phase = Phase.Plan;
            }
            return true;
        }

        // ----- delivery --------------------------------------------------------

        // canWait: keep gathering and carry the rest to the next round when the
        //          chest is full but the inventory still covers a round's gain.
        private bool StartDelivery(bool canWait)
        {
            if (!CarryingWood())
            {
                _phase = Phase.Plan;
                return true;
            }

            // The IsWood filter limits the deposit to wood, so other carried items stay in the
            // inventory.
            if (!Logistics.BeginDeposit(IsWood, ChestKind.Output))
            {
                // Carrying wood and nowhere to put it (no Removal Area while the
                // Output Chest is full, or the whole route blocked) is a task it
                // cannot do, not an invitation to chop timber it cannot store
                // either: that was the felling loop. Keep the wood -- it is there
                // the moment a delivery route opens -- mark the round blocked so
                // Plan stops choosing trees and stumps for the rest of it, and go
                // back to work (topping up whatever room is left).
                if (canWait)
                {
                    DvergrWorkersPlugin.Log.LogInfo("Woodcutter keeps its wood for now: " + Text.Show(Logistics.Reason));
                    _deliveryBlocked = true;
                    _phase = Phase.Plan;
                    return true;
                }
                return Abort(Logistics.Reason);
            }

            _phase = Phase.Deliver;
            SetStatus("$dw_status_delivering_wood");
            return true;
        }

        private bool Deliver(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving:
                    return true;

                case LogisticsResult.Failed:
                    return Abort(Logistics.Reason);

                default:
                    // Transferred is counted even when zero, before the zero check below.
                    _deliveredThisRound += Logistics.Transferred;
                    var full = Logistics.Carried.GetEmptySlots() <= FullSlots;

                    // A whole trip banked nothing: the Output Chest cannot take
                    // any of it. With room left, keep the wood and go on;
                    // otherwise stop and say why.
                    if (Logistics.Transferred == 0)
                    {
                        if (!full)
                        {
                            _deliveryBlocked = true;
                            _phase = Phase.Plan;
                            return true;
                        }
                        return Abort("$dw_reason_output_full");
                    }

                    // Wood is still carried after a partial trip, so it tries again. It may wait
                    // only while the inventory is not near full.
                    if (CarryingWood()) return StartDelivery(canWait: !full);

                    // All wood is stored and there is room again: a previously
                    // blocked delivery route may have opened up meanwhile, so
                    // gathering resumes.
                    _deliveryBlocked = false;
                    _phase = Phase.Plan;
                    return true;
            }
        }
    }
}
