using System;
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Logistics
{
    /// <summary>
    /// Moves items between a worker and its nearby input/output chests by walking, one recorded trip at a time.
    ///
    /// A fetch walks to the nearest input (or, if allowed, output) chest holding something the worker wants
    /// and takes up to a limit. A deposit files each carried product into a chest that already holds that
    /// kind first, then into an empty chest, then into any other chest with room.
    /// </summary>
    internal sealed class WorkerLogistics
    {
        private readonly Humanoid _humanoid;
        private readonly WorkerNavigator _navigator;
        private readonly Func<Vector3> _home;
        private readonly Func<float> _radius;
        private readonly Transform _transform;

        private WorkerChest _chest;
        private Func<ItemDrop.ItemData, bool> _filter;
        private bool _fetching;
        private HashSet<string> _onlyNames;
        private int _limit;

        // Per-frame cache of AvailableTo results, keyed by shared item name.
        private readonly Dictionary<string, int> _available;
        private int _availableFrame;

        // Set when a chest had something to move but the navigator could not find a way to it,
        // so the failure reason can say the chest is unreachable rather than empty or full.
        private bool _roomButNoWay;

        public WorkerLogistics(Humanoid humanoid, WorkerNavigator navigator, Func<Vector3> home, Func<float> radius)
        {
            _humanoid = humanoid;
            _navigator = navigator;
            _home = home;
            _radius = radius;
            _transform = humanoid.transform;
            Reason = "";
            _available = new Dictionary<string, int>();
            _availableFrame = -1;
        }

        /// <summary>Why the last BeginFetch / BeginDeposit gave no trip (a loc key, or empty if it did).</summary>
        public string Reason { get; private set; }

        /// <summary>Items actually moved by the last completed trip.</summary>
        public int Transferred { get; private set; }

        public Inventory Carried => _humanoid.GetInventory();

        /// <summary>Whether a chest serving this role is in the home area.</summary>
        public bool HasChest(ChestKind kind)
        {
            return WorkerChest.Find(kind, _home(), _radius(), _transform.position).Count > 0;
        }

        public int CountInChests(ChestKind kind, Func<ItemDrop.ItemData, bool> filter)
        {
            int total = 0;
            foreach (WorkerChest chest in WorkerChest.Find(kind, _home(), _radius(), _transform.position))
                foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                    if (filter(item))
                        total += item.m_stack;

            return total;
        }

        /// <summary>
        /// Whether this item may be taken from an output chest - the feature is opt-in, and then only where
        /// the item is produced nearby.
        /// </summary>
        public bool MayTakeFromOutput(ItemDrop.ItemData item)
        {
            // Off by default in the sense that the config value must be set for any output-chest
            // item to qualify.
            if (!WorkerConfig.TakeFromOutputChests.Value) return false;

            // Producers are searched in three times the work radius.
            return WorkerRoles.IsProducedNearby(item.m_shared.m_name, _home(), _radius() * 3f);
        }

        public int CountAvailable(Func<ItemDrop.ItemData, bool> match)
        {
            // Output stock only counts items this worker may take from output chests.
            return CountInChests(ChestKind.Input, match)
                 + CountInChests(ChestKind.Output, item => match(item) && MayTakeFromOutput(item));
        }

        /// <summary>
        /// How many of this item this worker is free to take, sharing the stock with the other workers
        /// that consume it. Cached for the current frame.
        /// </summary>
        public int AvailableTo(string sharedName)
        {
            // Time.frameCount is never -1, so the -1 that Transfer sets forces a clear on the next
            // call, even in the same frame.
            if (_availableFrame != Time.frameCount)
            {
                _availableFrame = Time.frameCount;
                _available.Clear();
            }

            if (!_available.TryGetValue(sharedName, out int available))
            {
                available = ComputeAvailableTo(sharedName);
                _available[sharedName] = available;
            }

            return available;
        }

        private int ComputeAvailableTo(string sharedName)
        {
            int total = CountAvailable(item => item.m_shared.m_name == sharedName);
            // With nothing stocked, the consumer count is skipped and the result is 0.
            if (total <= 0) return 0;

            WorkerBrain.CountConsumers(
                sharedName, _home(), _radius() * 3f, out int consumers, out int totalLoad);
            // A single consumer, or none counted, may take the whole stock.
            if (consumers <= 1) return total;

            // Split the stock across the consumers, less what this worker already holds.
            int share = (total + totalLoad + consumers - 1) / consumers;
            int holding = Carried.CountItems(sharedName);
            // Continuing the example, holding 2 gives min(10, max(0, 5 - 2)) = 3. Holding more
            // than the share gives 0.
            return Math.Min(total, Math.Max(0, share - holding));
        }

        /// <param name="match">Any item that qualifies (e.g. every kind of wood).</param>
        /// <param name="maxCount">Most items to carry back.</param>
        /// <returns><see langword="true"/> if the worker is now heading for a chest that holds one.</returns>
        public bool BeginFetchAny(Func<ItemDrop.ItemData, bool> match, int maxCount = int.MaxValue)
        {
            // Input chests are tried first. Output chests are only tried when no input chest
            // matches or no trip to one could start.
            if (CountInChests(ChestKind.Input, match) > 0 && BeginFetch(match, maxCount))
                return true;

            // Output items must pass both the match and MayTakeFromOutput, for the count and for
            // the trip itself.
            if (CountInChests(ChestKind.Output, item => match(item) && MayTakeFromOutput(item)) > 0)
                return BeginFetch(item => match(item) && MayTakeFromOutput(item), maxCount, ChestKind.Output);

            // This replaces any reason left by a failed input attempt.
            Reason = "$dw_reason_no_chest_with_items";
            return false;
        }

        /// <param name="wanted">What the worker needs; only matching items are carried back.</param>
        /// <returns><see langword="true"/> if the worker is now heading for a chest that holds them.</returns>
        public bool BeginFetch(
            Func<ItemDrop.ItemData, bool> wanted, int maxCount = int.MaxValue,
            ChestKind from = ChestKind.Input)
        {
            // Only fetches are capped. Deposits reset the limit to int.MaxValue, so a cap never
            // carries over.
            _limit = maxCount;
            return Begin(from, wanted, fetching: true,
                from == ChestKind.Input
                    ? "$dw_reason_no_input_chest_with_items"
                    : "$dw_reason_no_output_chest_with_items");
        }

        /// <summary>
        /// Starts a trip to file the carried items that match the filter into a chest of the given kind.
        /// </summary>
        public bool BeginDeposit(Func<ItemDrop.ItemData, bool> filter, ChestKind to = ChestKind.Output)
        {
            _limit = int.MaxValue;
            return Begin(to, filter, fetching: false,
                to == ChestKind.Output ? "$dw_reason_output_full" : "$dw_reason_input_full");
        }

        /// <returns>Moving while mid-trip; Done once the chest is reached and items moved; Failed when it could not.</returns>
        public LogisticsResult Step(float dt)
        {
            // The chest may be destroyed or become unusable mid-walk. _chest is also null when no
            // trip was started.
            if (_chest == null || !_chest.IsUsable)
            {
                Reason = "$dw_reason_chest_gone";
                return LogisticsResult.Failed;
            }

            switch (_navigator.Step(dt))
            {
                case NavResult.Moving: return LogisticsResult.Moving;
                case NavResult.Failed:
                    Reason = "$dw_reason_chest_unreachable";
                    _chest = null;
                    return LogisticsResult.Failed;
                default:
                    Transferred = Transfer();
                    // Clearing the target means a further Step without a new Begin reports the
                    // chest as gone.
                    _chest = null;
                    return LogisticsResult.Done;
            }
        }

        private bool Begin(ChestKind kind, Func<ItemDrop.ItemData, bool> filter, bool fetching, string noneReason)
        {
            _filter = filter;
            _fetching = fetching;
            // Per-trip state is reset here, so an earlier failure cannot leak into this trip's
            // result or reason.
            _onlyNames = null;
            _roomButNoWay = false;
            Transferred = 0;

            List<WorkerChest> chests = WorkerChest.Find(kind, _home(), _radius(), _transform.position);
            // Having no chest at all is reported as a status, not as empty or full.
            if (chests.Count == 0)
            {
                Reason = kind == ChestKind.Input ? "$dw_status_needs_input_chest" : "$dw_status_needs_output_chest";
                return false;
            }

            if (fetching)
            {
                // Chests are tried in the order Find returns them. The first one with something to
                // take and a path to it wins.
                foreach (WorkerChest chest in chests)
                {
                    // When fetching, the carried argument is ignored because the destination is
                    // always the worker's inventory. A null name set admits every item the filter
                    // accepts.
                    if (!chest.Container.IsInUse() && HasSomethingToMove(chest, null, null) && TryGoTo(chest, null))
                        return true;
                }
            }
            else if (BeginDeposit(chests))
                return true;

            string noWayReason = kind == ChestKind.Input ? "$dw_reason_no_way_input" : "$dw_reason_no_way_output";
            // The unreachable reason is only given when at least one candidate had something to
            // move but no path.
            Reason = _roomButNoWay ? noWayReason : noneReason;
            return false;
        }

        /// <summary>File each carried product, largest stack first, into the best chest for its kind.</summary>
        private bool BeginDeposit(List<WorkerChest> nearestFirst)
        {
            var counts = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in Carried.GetAllItems())
                if (_filter(item))
                    counts[item.m_shared.m_name] = counts.TryGetValue(item.m_shared.m_name, out int stack)
                        ? stack + item.m_stack
                        : item.m_stack;

            List<string> kinds = counts.Keys.ToList();
            // Kinds are ordered by total carried count, largest first. List.Sort is unstable, so
            // ties have no fixed order.
            kinds.Sort((x, y) => counts[y].CompareTo(counts[x]));

            foreach (string sharedName in kinds)
            {
                // A chest already holding this kind wins and also takes any other carried kind it holds;
                // then the nearest empty chest, then any other chest with room.
                var holding = new List<WorkerChest>();
                var empty = new List<WorkerChest>();
                var others = new List<WorkerChest>();
                foreach (WorkerChest chest in nearestFirst)
                {
                    Inventory inventory = chest.Container.GetInventory();
                    if (HoldsKind(inventory, sharedName))
                        holding.Add(chest);
                    else if (inventory.NrOfItems() == 0)
                        empty.Add(chest);
                    else
                        others.Add(chest);
                }

                foreach (WorkerChest chest in holding)
                {
                    HashSet<string> mayMove = SharedWithCarried(chest);
                    mayMove.Add(sharedName);
                    if (chest.Container.IsInUse() || !HasSomethingToMove(chest, Carried, mayMove))
                        continue;

                    if (TryGoTo(chest, mayMove))
                        return true;
                }

                // Concat keeps empty chests ahead of partly filled ones, each in Find order.
                foreach (WorkerChest chest in empty.Concat(others))
                {
                    var mayMove = new HashSet<string> { sharedName };
                    if (chest.Container.IsInUse() || !HasSomethingToMove(chest, Carried, mayMove))
                        continue;

                    if (TryGoTo(chest, mayMove))
                        return true;
                }
            }

            return false;
        }

        private bool TryGoTo(WorkerChest chest, HashSet<string> onlyNames)
        {
            if (!_navigator.Begin(chest.name,
                    p => WorkerNavigator.ClosestPointOnColliders(chest.gameObject, p),
                    false, 0f))
            {
                // The chest had something to move, so the failure is recorded as no path rather
                // than no room.
                _roomButNoWay = true;
                return false;
            }

            _chest = chest;
            _onlyNames = onlyNames;
            return true;
        }

        private static bool HoldsKind(Inventory inventory, string sharedName)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == sharedName) return true;
            return false;
        }

        /// <summary>Carried kinds the filter accepts that the chest already holds.</summary>
        private HashSet<string> SharedWithCarried(WorkerChest chest)
        {
            var carried = new HashSet<string>();
            foreach (ItemDrop.ItemData item in Carried.GetAllItems())
                if (_filter(item)) carried.Add(item.m_shared.m_name);

            var shared = new HashSet<string>();
            foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                if (carried.Contains(item.m_shared.m_name)) shared.Add(item.m_shared.m_name);

            return shared;
        }

        private bool HasSomethingToMove(WorkerChest chest, Inventory carried, HashSet<string> onlyNames)
        {
            Inventory chestInventory = chest.Container.GetInventory();

            // Fetch moves chest -> worker; deposit moves carried -> chest.
            Inventory source = _fetching ? chestInventory : carried;
            Inventory destination = _fetching ? Carried : chestInventory;

            foreach (ItemDrop.ItemData item in source.GetAllItems())
            {
                if (!_filter(item)) continue;
                // Deposits pass a name set to limit a trip to the kinds chosen for this chest.
                if (onlyNames != null && !onlyNames.Contains(item.m_shared.m_name)) continue;

                if (Capacity(destination, item) > 0) return true;
            }

            return false;
        }

        private int Transfer()
        {
            // Chest contents change here, so the cached availability is stale.
            _availableFrame = -1;

            // Take ownership of the chest so the change is the one that gets saved.
            _chest.GetComponent<ZNetView>().ClaimOwnership();

            Inventory chestInventory = _chest.Container.GetInventory();
            Inventory source = _fetching ? chestInventory : Carried;
            Inventory destination = _fetching ? Carried : chestInventory;
            // Fetches ignore the name set and rely on the filter and _limit.
            HashSet<string> onlyNames = _fetching ? null : _onlyNames;
            int moved = 0;
            int remaining = _limit;

            // Iterating a copy, because RemoveItem changes the source inventory during the loop.
            foreach (ItemDrop.ItemData sourceItem in new List<ItemDrop.ItemData>(source.GetAllItems()))
            {
                if (!_filter(sourceItem)) continue;
                if (onlyNames != null && !onlyNames.Contains(sourceItem.m_shared.m_name)) continue;

                // For example, a stack of 50 with room for 30 and 20 left to take moves 20.
                int amount = Math.Min(Math.Min(sourceItem.m_stack, Capacity(destination, sourceItem)), remaining);
                if (amount <= 0) continue;

                ItemDrop.ItemData item = sourceItem.Clone();
                item.m_stack = amount;

                // Only remove from the source once the destination has accepted the copy.
                if (amount > 0 && destination.AddItem(item))
                {
                    // Only the copied amount is removed, so a partly moved stack keeps its
                    // remainder in the source.
                    source.RemoveItem(sourceItem, amount);
                    moved += amount;
                    remaining -= amount;
                }
            }

            DvergrWorkersPlugin.Log.LogInfo((_fetching ? "Fetched " : "Deposited ") + moved + " item(s) "
                      + (_fetching ? "from " : "into ") + _chest.name);

            return moved;
        }

        private static bool Contains(Inventory inventory, Func<ItemDrop.ItemData, bool> filter)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (filter(item)) return true;

            return false;
        }

        /// <summary>How many of this item still fit: partial stacks plus empty slots.</summary>
        private static int Capacity(Inventory inventory, ItemDrop.ItemData item)
        {
            // For example, 10 free in partial stacks plus 2 empty slots of a 50-stack item gives
            // 10 + 2 * 50 = 110.
            return inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                 + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
        }
    }
}
