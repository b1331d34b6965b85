/*
 * Runs a worker through rounds at a generic station type. BeginRound resets the per-round sets and
 * counters and declines the round when no live station in the job area has work and nothing
 * deliverable is carried. RunTask then dispatches on the current phase each tick. Plan either
 * sends carried products to storage or picks the nearest station still worth visiting. Fetch may
 * draw one input from storage before navigation starts, Walk leads into Work once in reach, and
 * Work releases output, picks up products and feeds an input. Deposit returns to Plan or ends the
 * round.
 */
using System.Collections.Generic;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Roles.Collector
{
    /// <summary>
    /// The shared loop for men who fetch from a site, work it, and carry what
    /// it makes to storage: the beekeeper's at the beehive, the brewer's at the
    /// fermenter. Route, walk to the site, work it, deposit; rounds end when
    /// the site is worked out. Concrete workers supply only the part that
    /// differs: which station, what the station yields, how to release it and
    /// where its output lands.
    /// </summary>
    public abstract class CollectorWorker<T> : WorkerBrain where T : Component
    {
        /// <summary>
        /// Seconds between pickup attempts, seconds held after a feed, and how many consecutive
        /// attempts without a successful pickup are allowed; at 0.3 s each, 12 tries take about 3.6
        /// s.
        /// </summary>
        private const float CollectInterval = 0.3f;
        private const float FeedInterval = 0.35f;
        private const int MaxCollectTries = 12;

        /// <summary>Empty slots at or below which carried products are delivered first.</summary>
        private const int FullSlots = 2;

        /// <summary>
        /// Phase is the round's current step; Stage is the sub-step within Work, run in the order
        /// Release, Collect, Feed.
        /// </summary>
        enum Phase { Plan, Fetch, Walk, Work, Deposit }
        enum Stage { Release, Collect, Feed }

        Phase _phase;
        Stage _stage;
        T _station;
        float _timer;
        /// <summary>
        /// _handled counts items picked up plus inputs fed this round; OnRoundEnded copies it into
        /// _handledLastRound for the idle status.
        /// </summary>
        int _collectTries, _handled, _handledLastRound;
        /// <summary>
        /// _deliverFirst makes the first Plan deposit products the round began with;
        /// _depositSurplus marks the current deposit as inputs, which changes how Deposit treats a
        /// trip that moved nothing.
        /// </summary>
        bool _fetching, _deliverFirst, _depositSurplus;
        /// <summary>
        /// Both sets are cleared in BeginRound, so a skipped station is skipped only for the rest
        /// of the current round and is considered again next round.
        /// </summary>
        readonly HashSet<T> _visited = new HashSet<T>();
        readonly HashSet<T> _unreachable = new HashSet<T>();

        /// <summary>Every station the world holds. The brain narrows it to the work area.</summary>
        protected abstract List<T> AllStations { get; }

        protected abstract ZNetView ViewOf(T station);
        protected abstract string NoStationsNote { get; }

        /// <summary>Whether the station's product stock is this worker's kind of product.</summary>
        protected abstract bool IsProduct(ItemDrop.ItemData item);

        /// <summary>Whether the station has finished output to release.</summary>
        protected abstract bool HasOutput(T station);

        /// <summary>Releases the station's output; returns how long the animation holds.</summary>
        protected abstract float Release(T station);

        protected abstract Vector3 OutputPoint(T station);
        protected virtual float OutputRadius => 3f;
        protected virtual bool IsInput(ItemDrop.ItemData item) => false;
        protected virtual bool WillTakeInput(T station) => false;
        protected virtual bool Feed(T station, ItemDrop.ItemData input) => false;
        /// <summary>
        /// The default null becomes IdleNote when a round finds nothing to do.
        /// </summary>
        protected virtual string NothingToDoNote(List<T> stations) => null;

        internal override bool WantsItem(string sharedName) => false;

        /// <summary>
        /// Shows the count from the previous round; a declined round zeroes it first, so the plain
        /// idle status appears.
        /// </summary>
        protected override string IdleStatus() => _handledLastRound > 0
            ? Text.Of("$dw_status_idle_handled", _handledLastRound) : "$dw_status_idle";

        /// <summary>
        /// Finished and aborted rounds alike publish their count.
        /// </summary>
        protected override void OnRoundEnded(bool finished)
        {
            _station = null;
            _handledLastRound = _handled;
        }

        protected bool IsValid(T station)
        {
            if (station == null) return false;
            var view = ViewOf(station);
            return view != null && view.IsValid();
        }

        /// <summary>
        /// Filters afresh on each call, so Plan sees stations built or destroyed mid-round.
        /// </summary>
        protected List<T> FindStations()
        {
            var found = new List<T>();
            foreach (var station in AllStations)
                if (Core.SceneObjects<T>.IsLive(station) && IsValid(station) && InJobArea(station.transform.position))
                    found.Add(station);
            return found;
        }

        /// <summary>Products resting near a site's output point, read afresh
        /// each time.</summary>
        IEnumerable<ItemDrop> ProductsNear(T station)
        {
            // Scans every item drop in the world; the iterator is lazy, so callers that stop at
            // the first match stop the scan there too.
            var point = OutputPoint(station);
            foreach (var drop in ItemDrop.s_instances)
                if (drop != null && drop.m_itemData != null && IsProduct(drop.m_itemData) &&
                    Vector3.Distance(drop.transform.position, point) < OutputRadius)
                    yield return drop;
        }

        protected ItemDrop.ItemData CarriedInput()
        {
            foreach (var item in Logistics.Carried.GetAllItems())
                if (IsInput(item)) return item;
            return null;
        }

        /// <summary>
        /// True when an input is carried or storage reports at least one.
        /// </summary>
        protected bool InputAvailable() =>
            CarriedInput() != null || Logistics.CountAvailable(IsInput) > 0;

        bool Carrying(System.Func<ItemDrop.ItemData, bool> match)
        {
            foreach (var item in Logistics.Carried.GetAllItems())
                if (match(item)) return true;
            return false;
        }

        /// <summary>
        /// A station has work if it has output to release, products already lying at its output
        /// point, or would take input while one is carried or stored.
        /// </summary>
        bool HasWork(T station)
        {
            if (HasOutput(station)) return true;
            foreach (var _ in ProductsNear(station)) return true;
            return WillTakeInput(station) && InputAvailable();
        }

        protected override bool BeginRound()
        {
            _visited.Clear();
            _unreachable.Clear();
            _handled = 0;
            _station = null;
            _fetching = false;

            var stations = FindStations();
            if (stations.Count == 0)
            {
                _handledLastRound = 0;
                IdleNote = NoStationsNote;
                return false;
            }
            _deliverFirst = Carrying(IsProduct);

            // Carried products count as work even when no station has any, so the round starts
            // just to deliver them.
            var anyWork = _deliverFirst;
            foreach (var station in stations) anyWork |= HasWork(station);
            if (!anyWork)
            {
                _handledLastRound = 0;
                IdleNote = NothingToDoNote(stations);
                return false;
            }

            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo($"{Role.Name} round started with {stations.Count} station(s)");
            return true;
        }

        /// <summary>
        /// Returns false when a phase has ended the round; Fetch, Walk and Work keep it running and
        /// switch phases themselves.
        /// </summary>
        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan: return Plan();
                case Phase.Fetch: Fetch(dt); return true;
                case Phase.Walk: Walk(dt); return true;
                case Phase.Work: Work(dt); return true;
                case Phase.Deposit: return Deposit(dt);
                default: return false;
            }
        }

        /// <summary>
        /// Returns false so callers can hand its result straight back to RunTask.
        /// </summary>
        bool Abort(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo($"{Role.Name} stopping: {Text.Show(reason)}");
            IdleNote = reason;
            EndRound(false);
            return false;
        }

        bool Plan()
        {
            // Delivers first when the round began with products carried, or when free slots drop
            // to FullSlots; e.g. with 2 empty slots and honey in hand, the worker goes to a chest
            // before another hive. Clearing _deliverFirst makes that reason fire once.
            if (Carrying(IsProduct) && (_deliverFirst || Logistics.Carried.GetEmptySlots() <= FullSlots))
            {
                _deliverFirst = false;
                return StartDeposit();
            }

            T next = null;
            var best = float.MaxValue;
            foreach (var station in FindStations())
            {
                // A station is skipped once it has been worked through to the Feed stage or failed
                // navigation this round.
                if (_visited.Contains(station) || _unreachable.Contains(station) || !HasWork(station)) continue;
                // Nearest is by straight-line distance from the worker, not by path length.
                var d = Vector3.Distance(station.transform.position, transform.position);
                if (d < best) { best = d; next = station; }
            }

            if (next != null)
            {
                _station = next;
                _fetching = false;
                _phase = Phase.Fetch;
                return true;
            }
            // No station has work left: carried products still go to storage before the round
            // ends.
            if (Carrying(IsProduct)) return StartDeposit();
            // Nothing else to do: storing spare inputs beats idling with
            // material in hand.
            if (Carrying(IsInput) && StartSurplusDeposit()) return true;
            EndRound(true);
            return false;
        }

        void Fetch(float dt)
        {
            // The station can vanish or lose its network view mid-task; Plan then chooses again.
            if (!IsValid(_station)) { _phase = Phase.Plan; return; }
            // A fetch started on an earlier tick is stepped until it stops moving. A failed fetch
            // is only logged, and the worker still walks to the station, where Feed finds no input
            // and does nothing.
            if (_fetching)
            {
                var result = Logistics.Step(dt);
                if (result == LogisticsResult.Moving) return;
                if (result == LogisticsResult.Failed)
                    DvergrWorkersPlugin.Log.LogInfo(
                        $"{Role.Name} fetch failed: {Text.Show(Logistics.Reason)}");
                _fetching = false;
            }
            else if (WillTakeInput(_station) && CarriedInput() == null &&
                     Logistics.CountAvailable(IsInput) > 0 && Logistics.BeginFetchAny(IsInput, 1))
            {
                // One input is fetched only when the station would take it and none is already
                // carried.
                _fetching = true;
                SetStatus("$dw_status_fetching_supplies");
                return;
            }

            var station = _station; // capture-by-value: the delegate must not chase the field
            var target = ViewOf(station).gameObject;
            // The walk targets the point on the station's colliders closest to wherever the worker
            // is; failure to start marks the station unreachable for this round.
            if (!Navigator.Begin(Utils.GetPrefabName(target),
                from => WorkerNavigator.ClosestPointOnColliders(target, from)))
            {
                DvergrWorkersPlugin.Log.LogInfo(
                    $"No reachable spot next to {Utils.GetPrefabName(target)}, skipping");
                _unreachable.Add(station);
                _phase = Phase.Plan;
                return;
            }
            _phase = Phase.Walk;
            SetStatus(Text.Of("$dw_status_walking_to_the", Text.NameOf(station.gameObject)));
        }

        void Walk(float dt)
        {
            if (!IsValid(_station)) { _phase = Phase.Plan; return; }
            // Any other result leaves the phase unchanged, so walking continues on the next tick.
            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    ViewOf(_station).ClaimOwnership();
                    _phase = Phase.Work;
                    _stage = Stage.Release;
                    // Work begins with the Release stage after this 0.2-second delay.
                    _timer = 0.2f; // let the arrival settle before working the station
                    SetStatus(Text.Of("$dw_status_tending", Text.NameOf(_station.gameObject)));
                    break;
                case NavResult.Failed:
                    _unreachable.Add(_station);
                    _phase = Phase.Plan;
                    break;
            }
        }

        void Work(float dt)
        {
            if (!IsValid(_station)) { _phase = Phase.Plan; return; }
            // Every Work tick holds the worker still and facing the station; the timer gates each
            // stage step.
            Ai.StopMoving();
            Face();
            if ((_timer -= dt) > 0f) return;

            switch (_stage)
            {
                case Stage.Release:
                    // With no output the stage still moves to Collect, so products already lying
                    // at the output point are picked up.
                    if (HasOutput(_station))
                    {
                        _timer = Release(_station);
                        Animation.PlaySwing();
                    }
                    _stage = Stage.Collect;
                    _collectTries = 0;
                    break;
                // Collect repeats every CollectInterval until CollectOne switches the stage to
                // Feed.
                case Stage.Collect:
                    CollectOne();
                    break;
                case Stage.Feed:
                    // At most one input is fed per visit; afterwards the phase returns to Plan.
                    var input = WillTakeInput(_station) ? CarriedInput() : null;
                    if (input != null && Feed(_station, input))
                    {
                        _handled++;
                        Animation.PlaySwing();
                        _timer = FeedInterval;
                    }
                    // Marked visited whether or not anything was fed, so Plan won't choose this
                    // station again this round.
                    _visited.Add(_station);
                    _phase = Phase.Plan;
                    break;
            }
        }

        void CollectOne()
        {
            _timer = CollectInterval;
            ItemDrop product = null;
            foreach (var drop in ProductsNear(_station)) { product = drop; break; }
            // Moves on to Feed when nothing lies near the output point, or on the 13th consecutive
            // attempt without a successful pickup, since a success resets the count.
            if (product == null || ++_collectTries > MaxCollectTries)
            {
                _stage = Stage.Feed;
                _timer = 0.1f;
                return;
            }
            // The stack size is read before Pickup, so the count added matches the stack as it
            // lay.
            product.RequestOwn();
            var amount = product.m_itemData.m_stack;
            if (Humanoid.Pickup(product.gameObject))
            {
                _handled += amount;
                _collectTries = 0;
                Animation.PlayPickup();
            }
        }

        void Face()
        {
            // Facing uses the horizontal plane only; offsets under 0.1 m (squared 0.01) leave the
            // facing as it was rather than normalizing a near-zero vector.
            var d = _station.transform.position - transform.position;
            d.y = 0f;
            if (d.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(d.normalized);
                Ai.LookTowards(d);
            }
        }

        /// <summary>Carries the products to an output chest.</summary>
        bool StartDeposit()
        {
            // If no output-chest deposit can begin, the round aborts with the logistics reason.
            if (!Logistics.BeginDeposit(IsProduct, ChestKind.Output))
                return Abort(Logistics.Reason);
            _depositSurplus = false;
            _phase = Phase.Deposit;
            SetStatus("$dw_status_delivering_product");
            return true;
        }

        /// <summary>Inputs parked where the next visit draws them anyway;
        /// failing that, any room that takes them.</summary>
        bool StartSurplusDeposit()
        {
            // Input chests are tried before output chests; if neither can start, Plan ends the
            // round instead.
            if (!Logistics.BeginDeposit(IsInput, ChestKind.Input) &&
                !Logistics.BeginDeposit(IsInput, ChestKind.Output))
                return false;
            _depositSurplus = true;
            _phase = Phase.Deposit;
            SetStatus("$dw_status_storing_spares");
            return true;
        }

        bool Deposit(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed: return Abort(Logistics.Reason);
                default:
                    // A completed trip that moved nothing: surplus inputs simply end the round as
                    // finished, while products abort it as storage full.
                    if (Logistics.Transferred == 0)
                    {
                        if (_depositSurplus) { EndRound(true); return false; }
                        return Abort("$dw_reason_output_full");
                    }
                    // Products still carried: find another chest for them.
                    if (!_depositSurplus && Carrying(IsProduct)) return StartDeposit();
                    // Back to Plan, which may visit more stations now that slots are free.
                    _phase = Phase.Plan;
                    return true;
            }
        }
    }
}
