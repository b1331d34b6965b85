/*
 * Runs a woodcutting round as a phase machine. BeginRound resets the per-round counters and
 * decides whether to start, then RunTask sends each tick to the current phase. Plan either starts
 * a delivery or picks the nearest eligible target and starts navigation. Walk hands off to the
 * Windup/Recover swing loop or to Pickup, and the delivery phases return to Plan. Targets that
 * cannot be reached or picked up go into a per-round set that target choice skips. WorkerAnimation
 * replaces the worker animator's melee slots with a player clip that matches the role's tool, and
 * fires the swing trigger.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers;

/// <summary>
/// Walks to logs, dropped wood, stumps and trees in the job area. It chops
/// them with the held tool's damage, one swing per windup, until they break.
/// It picks up the wood and delivers it to output chests.
/// </summary>
public class WoodcutterWorker : WorkerBrain
{
    /// <summary>
    /// Holds objects that failed navigation, had no reachable spot, or timed out on pickup. It is
    /// cleared at each round start, so they are tried again next round.
    /// </summary>
    private readonly HashSet<GameObject> _failed = new();

    /// <summary>
    /// IsWood compares these against m_shared.m_name, and also checks the tree seed names from the
    /// plant catalogue.
    /// </summary>
    private static readonly HashSet<string> WoodItems = new()
    {
        "$item_wood", "$item_finewood", "$item_corewood", "$item_elderbark", "$item_yggdrasilwood",
        "$item_resin", "$item_feathers"
    };

    private Phase _phase;
    private TargetKind _kind;
    private GameObject _target;
    private float _timer;
    /// <summary>
    /// BeginRound sets this when the worker already carries wood. Plan clears it on first use, so
    /// only the round's first plan is forced to deliver.
    /// </summary>
    private bool _deliverFirst;
    /// <summary>
    /// ChooseTarget checks these against the per-round limits. They only go up in Recover, once the
    /// target is gone.
    /// </summary>
    private int _treesChopped;
    private int _stumpsCleared;
    /// <summary>
    /// Summed from Logistics.Transferred, then copied to _deliveredLastRound when the round ends so
    /// IdleStatus can report it.
    /// </summary>
    private int _deliveredThisRound;
    private int _deliveredLastRound;
    private const float WindupTime = 0.5f;
    private const float RecoverTime = 1f;
    private const float PickupTimeout = 3f;
    /// <summary>
    /// Plan delivers once wood is carried and this many or fewer slots are empty. With 2 empty
    /// slots it delivers; with 3 it keeps chopping.
    /// </summary>
    private const int FullSlots = 2;
    /// <summary>
    /// Filled on the first TreeSeeds call and shared by every woodcutter.
    /// </summary>
    private static HashSet<string> _treeSeeds;

    internal override WorkerRole Role => WorkerRoles.Woodcutter;

    protected override void Awake()
    {
        base.Awake();
        // Filling the cache here adds the seed names to the role's Produces set as soon as a
        // woodcutter exists, not at the first IsWood check.
        TreeSeeds();
    }

    protected override string IdleStatus()
    {
        return _deliveredLastRound > 0
            ? $"Idle (delivered {_deliveredLastRound} wood last round)"
            : "Idle";
    }

    protected override void OnRoundEnded(bool finished)
    {
        _target = null;
        _deliveredLastRound = _deliveredThisRound;
    }

    private static bool IsWood(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        string name = item.m_shared.m_name;
        return WoodItems.Contains(name) || TreeSeeds().Contains(name);
    }

    // Tree seeds come from the plant catalogue and also count as the
    // woodcutter's produce.
    private static HashSet<string> TreeSeeds()
    {
        if (_treeSeeds == null)
        {
            _treeSeeds = PlantCatalogue.TreeSeedNames;
            // The null check means the union runs only once per filled cache.
            WorkerRoles.Woodcutter.Produces.UnionWith(_treeSeeds);
        }

        return _treeSeeds;
    }

    // Wood in any carried slot, whether or not the inventory filter would take it.
    private bool CarryingWood()
    {
        var all = Logistics.Carried.GetAllItems();
        for (int i = 0; i < all.Count; i++) if (IsWood(all[i])) return true;
        return false;
    }

    protected override bool BeginRound()
    {
        _failed.Clear();
        _treesChopped = 0;
        _stumpsCleared = 0;
        _deliveredThisRound = 0;
        _target = null;

        // Empty-handed and nothing to chop: stay idle. A worker already
        // carrying wood still goes and delivers.
        _deliverFirst = CarryingWood();
        // ChooseTarget is only a probe here. Its outputs are thrown away, and Plan chooses again
        // on the first tick.
        if (!_deliverFirst && !ChooseTarget(out _, out _))
        {
            // Zeroed so that a count from an earlier round is no longer reported by IdleStatus.
            _deliveredLastRound = 0;
            IdleNote = "No trees to chop nearby";
            return false;
        }

        Equipment.EquipTool();
        _phase = Phase.Plan;
        DvergrWorkersPlugin.Log.LogInfo("Woodcutter round started");
        return true;
    }

    protected override bool RunTask(float dt)
    {
        // Each phase returns true to keep the round going. False comes from Plan ending the round,
        // from Abort, or from an unknown phase.
        switch (_phase)
        {
            case Phase.Plan:
                return Plan();

            case Phase.Walk:
                return Walk(dt);

            case Phase.Windup:
                // The worker stands still and faces the target for WindupTime (0.5 s) before one
                // swing. Recover then waits RecoverTime (1 s), so hits land about every 1.5 s.
                Ai.StopMoving();
                Face();
                _timer -= dt;
                if (_timer <= 0)
                {
                    Swing();
                    _phase = Phase.Recover;
                    _timer = RecoverTime;
                }

                return true;

            case Phase.Recover:
                Ai.StopMoving();
                _timer -= dt;
                if (_timer <= 0)
                {
                    // An inactive or destroyed target ends the loop and counts as a tree or a
                    // stump; logs are not counted. An active target gets another windup.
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

        return false;
    }

    // ---------------------------------------------------------------- plan

    private bool Plan()
    {
        var inv = Logistics.Carried;
        bool carryingWood = CarryingWood();
        // With no wood and no empty slot, nothing can be picked up or delivered, so the round
        // aborts.
        if (!carryingWood && inv.GetEmptySlots() == 0) return Abort("Inventory full");

        // Deliver first when the round began with wood in the bag, or when
        // the bag is nearly full.
        if (carryingWood && (_deliverFirst || inv.GetEmptySlots() <= FullSlots))
        {
            _deliverFirst = false;
            return StartDelivery();
        }

        if (ChooseTarget(out var target, out var kind))
        {
            // A failed walk is remembered, so later attempts at the same spot are skipped.
            if (Navigator.Begin(target.name, from => ReachPoint(target, kind, from), rememberFailure: true))
            {
                _target = target;
                _kind = kind;
                _phase = Phase.Walk;
                SetStatus(kind == TargetKind.Drop ? "Collecting wood" :
                          kind == TargetKind.Log ? "Walking to a log" :
                          kind == TargetKind.Stump ? "Walking to a stump" : "Walking to a tree");
            }
            else
            {
                DvergrWorkersPlugin.Log.LogInfo($"No reachable spot next to {target.name}, skipping");
                _failed.Add(target);
            }

            // Returns true in both branches, so the next tick either walks or plans again without
            // the skipped target.
            return true;
        }

        // With nothing left to chop, any carried wood is delivered first. The round only ends as
        // finished when no wood is carried.
        if (carryingWood) return StartDelivery();
        EndRound(true);
        return false;
    }

    private bool ChooseTarget(out GameObject target, out TargetKind kind)
    {
        var from = transform.position;
        // Logs, stumps and trees whose m_minToolTier is above this tier are skipped. Drops always
        // qualify.
        int tier = Equipment.ToolTier;

        target = null;
        kind = TargetKind.Log;
        // best carries over between categories, but each category returns as soon as it finds
        // something. A log 30 m away is therefore chosen over a tree 5 m away.
        float best = float.MaxValue;

        // Logs first, then dropped wood, then stumps, then standing trees.
        foreach (var log in Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
            Consider(log.gameObject, log.m_minToolTier <= tier, from, ref best, ref target);
        if (target != null)
        {
            kind = TargetKind.Log;
            return true;
        }

        kind = TargetKind.Drop;
        foreach (var drop in ItemDrop.s_instances)
            if (drop != null && IsWood(drop.m_itemData))
                Consider(drop.gameObject, true, from, ref best, ref target);
        if (target != null) return true;

        kind = TargetKind.Stump;
        // Stumps and trees are skipped once this round's count reaches the configured limit. Logs
        // and drops have no limit.
        if (_stumpsCleared < WorkerConfig.StumpsPerRound.Value)
        {
            foreach (var d in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
                if (IsStump(d))
                    Consider(d.gameObject, d.m_minToolTier <= tier, from, ref best, ref target);
            if (target != null) return true;
        }

        kind = TargetKind.Tree;
        if (_treesChopped >= WorkerConfig.TreesPerRound.Value) return false;

        foreach (var tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            Consider(tree.gameObject, tree.m_minToolTier <= tier, from, ref best, ref target);

        return target != null;
    }

    private static bool IsStump(Destructible destructible)
    {
        // Only tree-type destructibles with no Piece component, whose lower-cased name contains
        // "stub" or "stump", count as stumps.
        if (destructible == null ||
            destructible.m_destructibleType != DestructibleType.Tree ||
            destructible.GetComponent<Piece>() != null) return false;
        string name = destructible.gameObject.name.ToLowerInvariant();
        return name.Contains("stub") || name.Contains("stump");
    }

    private static Vector3 ReachPoint(GameObject target, TargetKind kind, Vector3 from)
    {
        // Trees and stumps clamp y to the range from base to base plus 2 m. With the base at y=10,
        // a worker at 13 gets 12 and a worker at 9 gets 10. Logs and drops use the collider point
        // nearest to from.
        return kind switch
        {
            // Trees and stumps: the trunk's base, raised towards the worker's
            // height by at most 2 m.
            TargetKind.Tree or TargetKind.Stump => new Vector3(target.transform.position.x,
                Mathf.Clamp(from.y, target.transform.position.y, target.transform.position.y + 2f),
                target.transform.position.z),
            _ => WorkerNavigator.ClosestPointOnColliders(target, from),
        };
    }

    private void Consider(GameObject go, bool usable, Vector3 from, ref float best, ref GameObject target)
    {
        // Skips objects that are unusable, inactive, already failed or outside the job area. Only
        // a strictly smaller distance replaces the target, so a tie keeps the first object found.
        if (!usable || !IsAlive(go) || _failed.Contains(go) || !InJobArea(go.transform.position)) return;
        float d = Vector3.Distance(go.transform.position, from);
        if (d < best) { best = d; target = go; }
    }

    private static bool IsAlive(GameObject go) => go != null && go.activeInHierarchy;

    private bool Abort(string reason)
    {
        DvergrWorkersPlugin.Log.LogInfo($"Woodcutter stopping: {reason}");
        IdleNote = reason;
        EndRound(false);
        return false;
    }

    // ----------------------------------------------------------------- walk

    private bool Walk(float dt)
    {
        // A target that went inactive or was destroyed during the walk sends the worker back to
        // Plan.
        if (!IsAlive(_target))
        {
            _target = null;
            _phase = Phase.Plan;
            return true;
        }

        var result = Navigator.Step(dt);
        // CloseEnough is treated like arrival. The worker swings or picks up from wherever it stopped,
        // and a failed swing or pickup is handled by the later phases.
        if (result is NavResult.InReach or NavResult.CloseEnough)
        {
            if (_kind == TargetKind.Drop)
            {
                _phase = Phase.Pickup;
                // The pickup timer counts up from zero towards PickupTimeout, while the windup
                // timer counts down.
                _timer = 0;
                SetStatus("Collecting wood");
            }
            else
            {
                _phase = Phase.Windup;
                _timer = WindupTime;
                SetStatus(_kind == TargetKind.Tree ? "Chopping a tree" :
                          _kind == TargetKind.Stump ? "Clearing a stump" : "Chopping a log");
            }
        }
        else if (result == NavResult.Failed)
        {
            // Remembered for the rest of the round, so ChooseTarget does not pick this target
            // again.
            _failed.Add(_target);
            _target = null;
            _phase = Phase.Plan;
        }

        return true;
    }

    // ----------------------------------------------------------------- work

    private void Face()
    {
        if (!IsAlive(_target)) return;
        var dir = _target.transform.position - transform.position;
        dir.y = 0;
        // Facing is skipped when the flat distance is 0.1 m or less (sqrMagnitude 0.01), where the
        // direction gives no useful heading.
        if (dir.sqrMagnitude <= 0.01f) return;
        Character.SetLookDir(dir.normalized);
        Ai.LookTowards(dir);
    }

    private void Swing()
    {
        if (!IsAlive(_target)) return;

        var tool = Equipment.Tool;
        var dir = _target.transform.position - transform.position;
        dir.y = 0;

        var hit = new HitData
        {
            m_damage = tool != null ? tool.GetDamage() : new HitData.DamageTypes { m_chop = 20 },
            m_toolTier = (short)Equipment.ToolTier,
            m_point = WorkerNavigator.ClosestPointOnColliders(_target, Character.GetEyePoint()),
            m_dir = dir.normalized
        };
        hit.SetAttacker(Character);

        // The hit goes to whatever IDestructible the target has. The swing animation plays either
        // way.
        _target.GetComponent<IDestructible>()?.Damage(hit);
        Animation.PlaySwing();
    }

    private bool PickUp(float dt)
    {
        var drop = IsAlive(_target) ? _target.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            _target = null;
            _phase = Phase.Plan;
            return true;
        }

        // Ownership is requested every tick before the pickup attempt. A failed attempt is retried
        // each tick until the timeout.
        drop.RequestOwn();
        if (Humanoid.Pickup(_target, false, false))
        {
            _target = null;
            _phase = Phase.Plan;
            return true;
        }

        _timer += dt;
        // After 3 s of failed attempts, the drop is marked failed for the rest of the round.
        if (_timer > PickupTimeout)
        {
            _failed.Add(_target);
            _target = null;
            _phase = Phase.Plan;
        }

        return true;
    }

    // ------------------------------------------------------------- delivery

    private bool StartDelivery()
    {
        if (!CarryingWood())
        {
            _phase = Phase.Plan;
            return true;
        }

        // Only items that pass IsWood are deposited, and only into output chests. If the deposit
        // cannot start, the round aborts with the logistics reason as the idle note.
        if (!Logistics.BeginDeposit(IsWood, ChestKind.Output)) return Abort(Logistics.Reason);
        _phase = Phase.Deliver;
        SetStatus("Delivering wood to a chest");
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
                // Any result other than Moving or Failed counts as a finished deposit. Zero items
                // moved aborts the round. Wood still carried starts another deposit; otherwise
                // planning resumes.
                _deliveredThisRound += Logistics.Transferred;
                if (Logistics.Transferred == 0) return Abort("Output chests are full");
                if (CarryingWood()) return StartDelivery();
                _phase = Phase.Plan;
                return true;
        }
    }

    private enum Phase { Plan, Walk, Windup, Recover, Pickup, Deliver }
    private enum TargetKind { Tree, Stump, Log, Drop }
}

/// <summary>
/// Borrows a player animation for the worker's swing: the melee slots get the
/// player's clip that matches the worker's tool, or the interact clip.
/// </summary>
internal sealed class WorkerAnimation
{
    private readonly Character _character;
    private readonly WorkerRole _role;

    /// <summary>
    /// The clip override is applied once, at construction.
    /// </summary>
    public WorkerAnimation(Character character, WorkerRole role)
    {
        _character = character;
        _role = role;
        ApplyPlayerClip();
    }

    private const string SwingTrigger = "attack_poke";
    private const string DefaultClip = "Interact";

    /// <summary>
    /// Clip names in the animator whose slots get the chosen player clip. All other slots keep
    /// their clips.
    /// </summary>
    private static readonly string[] MeleeSlots = ["Crossbow Kolv Attack", "Staff Poke"];

    /// <summary>
    /// Maps the role's ToolPrefab to a player clip name. A role with no tool, or a tool without an
    /// entry here, uses DefaultClip.
    /// </summary>
    private static readonly Dictionary<string, string> ToolClips = new()
    {
        { "Hammer", "hammer_Swing" },
        { "AxeIron", "axe_swing" },
        { "Cultivator", "swing_hoe" },
    };

    /// <summary>
    /// Player clips keyed by name, shared by every worker.
    /// </summary>
    private static Dictionary<string, AnimationClip> _playerClips;

    private void ApplyPlayerClip()
    {
        var animator = _character.GetComponentInChildren<Animator>(true);
        if (animator == null || animator.runtimeAnimatorController == null) return;

        string want;
        if (string.IsNullOrEmpty(_role.ToolPrefab) || !ToolClips.TryGetValue(_role.ToolPrefab, out want))
            want = DefaultClip;

        // If the player controller lacks the wanted clip, the animator is left unchanged and only
        // a warning is logged.
        if (!PlayerClips().TryGetValue(want, out var clip))
        {
            DvergrWorkersPlugin.Log.LogWarning($"{_role.Name}: player clip '{want}' not found, keeping the Dvergr's own swing");
            return;
        }

        // Wrapping the existing controller replaces clips without touching its states or
        // parameters.
        var overrides = new AnimatorOverrideController(animator.runtimeAnimatorController);
        var list = new List<KeyValuePair<AnimationClip, AnimationClip>>();
        overrides.GetOverrides(list);
        for (int i = 0; i < list.Count; i++)
        {
            // Keys are the original clips. Only keys whose name is in MeleeSlots get the new clip
            // as their value.
            if (System.Array.IndexOf(MeleeSlots, list[i].Key.name) >= 0)
                list[i] = new KeyValuePair<AnimationClip, AnimationClip>(list[i].Key, clip);
        }

        overrides.ApplyOverrides(list);
        animator.runtimeAnimatorController = overrides;
    }

    private static Dictionary<string, AnimationClip> PlayerClips()
    {
        // An empty cache is rebuilt on the next call. A lookup made before ZNetScene or the Player
        // prefab exists is therefore retried later, rather than caching nothing.
        if (_playerClips != null && _playerClips.Count > 0) return _playerClips;

        _playerClips = new Dictionary<string, AnimationClip>();
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
        var animator = prefab != null ? prefab.GetComponentInChildren<Animator>(true) : null;
        if (animator != null && animator.runtimeAnimatorController != null)
            foreach (var clip in animator.runtimeAnimatorController.animationClips)
                if (!_playerClips.ContainsKey(clip.name)) _playerClips[clip.name] = clip;

        return _playerClips;
    }

    public void PlaySwing()
    {
        // Sets SwingTrigger through m_zanim rather than on the Animator directly.
        _character.m_zanim.SetTrigger(SwingTrigger);
    }
}
