using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Deposits holdings into the nearest input chest or fetches wanted items from the
    /// nearest output chest - one arm of WorkerJobRunner's phases. Stepped over frames;
    /// owned and ticked by the runner.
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
        private HashSet<string> _onlyNames;  // deposit: only these kinds - see BeginDeposit
        private int _limit;

        public int Transferred { get; private set; }
        public string Reason { get; private set; } = "";

        public WorkerLogistics(
            Humanoid humanoid,
            WorkerNavigator navigator,
            Func<Vector3> home,
            Func<float> radius)
        {
            _humanoid = humanoid;
            _navigator = navigator;
            _home = home;
            _radius = radius;
            _transform = humanoid.transform;
        }

        public Inventory Carried => _humanoid.GetInventory();

        /// <summary>Is there a chest of this kind within the job radius?</summary>
        public bool HasChest(ChestKind kind) =>
            WorkerChest.Find(kind, _home(), _radius(), _transform.position).Count > 0;

        /// <summary>How many of these items are sitting in chests of this kind within the job radius.</summary>
        public int CountInChests(ChestKind kind, Func<ItemDrop.ItemData, bool> filter)
        {
            int count = 0;
            foreach (WorkerChest chest in WorkerChest.Find(kind, _home(), _radius(), _transform.position))
                foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                {
                    if (filter(item))
                        count += item.m_stack;
                }
            return count;
        }

        /// <summary>
        /// May this worker take the given item from an OUTPUT chest? Only where the settings
        /// allow it and the item is produced nearby.
        /// </summary>
        public bool MayTakeFromOutput(ItemDrop.ItemData item) =>
            WorkerConfig.TakeFromOutputChests.Value
            && WorkerRoles.IsProducedNearby(item.m_shared.m_name, _home(), _radius() * 3f);

        /// <summary>
        /// How many of these items are there for this worker to take: input chests, plus
        /// output chests if the worker may take from there too.
        /// </summary>
        public int CountAvailable(Func<ItemDrop.ItemData, bool> match)
        {
            int count = CountInChests(ChestKind.Input, match);
            count += CountInChests(ChestKind.Output,
                item => match(item) && MayTakeFromOutput(item));
            return count;
        }

        /// <summary>
        /// A kind's share of what is around: at most an even split among the workers here
        /// who want it and don't hold enough already - one worker takes one tool, not all
        /// of them.
        /// </summary>
        public int AvailableTo(string sharedName)
        {
            int found = CountAvailable(i => i.m_shared.m_name == sharedName);
            if (found <= 0)
                return 0;

            // Consumers are counted over three times the job radius, the same range that
            // MayTakeFromOutput uses.
            WorkerBrain.CountConsumers(sharedName, _home(), _radius() * 3f,
                out int consumers, out int held);
            // A lone consumer, or none counted, may take everything that was found.
            if (consumers <= 1)
                return found;

            // Ceiling of an even split over everything in play, counting what the workers already
            // hold. Example: 5 in chests, 1 held elsewhere, 3 consumers gives (5+1+3-1)/3 = 2
            // each; a worker already carrying 1 may take 1 more.
            int perWorker = (found + held + consumers - 1) / consumers;
            int mine = Carried.CountItems(sharedName);
            // Never more than the chests actually hold, and never negative when this worker
            // already carries its share or more.
            return Math.Min(found, Math.Max(0, perWorker - mine));
        }

        /// <summary>
        /// Fetches from the same sources as <see cref="CountAvailable"/>: input chests first,
        /// output chests only where <see cref="MayTakeFromOutput"/> allows it.
        /// </summary>
        public bool BeginFetchAny(Func<ItemDrop.ItemData, bool> match,
            int maxCount = int.MaxValue)
        {
            // Input chests are tried first. If they hold matches but none can be walked to or fit
            // the carried inventory, the output chests are still tried.
            if (CountInChests(ChestKind.Input, match) > 0
                && BeginFetch(match, maxCount, ChestKind.Input))
                return true;

            // Output chests only count items this worker may take from them, so the fetch matches
            // CountAvailable.
            bool Ours(ItemDrop.ItemData item) =>
                match(item) && MayTakeFromOutput(item);

            if (CountInChests(ChestKind.Output, Ours) > 0)
                return BeginFetch(Ours, maxCount, ChestKind.Output);

            // This overwrites any reason BeginFetch set when the input attempt failed.
            Reason = "No chest with the items needed";
            return false;
        }

        public bool BeginFetch(Func<ItemDrop.ItemData, bool> wanted,
            int maxCount = int.MaxValue,
            ChestKind from = ChestKind.Input)
        {
            // The limit is kept for Transfer. Deposits reset it to int.MaxValue, so a fetch limit
            // never carries over into them.
            _limit = maxCount;
            return Begin(from, wanted, fetching: true,
                $"No {from.ToString().ToLowerInvariant()} chest with the items needed");
        }

        /// <summary>
        /// Deposits everything the worker holds that matches the filter. Each kind goes to a
        /// chest that already holds it, then to an empty chest, and only then to any other.
        /// </summary>
        public bool BeginDeposit(Func<ItemDrop.ItemData, bool> filter,
            ChestKind to = ChestKind.Output)
        {
            _limit = int.MaxValue;
            return Begin(to, filter, fetching: false,
                to == ChestKind.Output ? "Output chests are full" : "Input chests are full");
        }

        public LogisticsResult Step(float dt)
        {
            // The chest can be destroyed or become unusable while the worker walks. This check
            // runs before navigation, so a vanished target never counts as reached.
            if (_chest == null || !_chest.IsUsable)
            {
                Reason = "Chest disappeared";
                return LogisticsResult.Failed;
            }

            // InReach and CloseEnough both fall through to the transfer.
            switch (_navigator.Step(dt))
            {
                case NavResult.Moving:
                    return LogisticsResult.Moving;
                case NavResult.Failed:
                    Reason = "Could not reach the chest";
                    // Clearing the chest makes a later Step fail with "Chest disappeared" until
                    // Begin picks a new one.
                    _chest = null;
                    return LogisticsResult.Failed;
            }

            // The transfer runs once, on the frame of arrival. Afterwards the chest is cleared, so
            // a repeated Step reports failure rather than transferring twice.
            Transferred = Transfer();
            _chest = null;
            return LogisticsResult.Done;
        }

        private bool Begin(
            ChestKind kind,
            Func<ItemDrop.ItemData, bool> filter,
            bool fetching,
            string noneReason)
        {
            _filter = filter;
            _fetching = fetching;
            // The restriction from a previous deposit must not leak into this trip. Fetches never
            // set it.
            _onlyNames = null;
            Transferred = 0;

            var chests = WorkerChest.Find(kind, _home(), _radius(), _transform.position);
            if (chests.Count == 0)
            {
                Reason = $"Needs {(kind == ChestKind.Input ? "an input" : "an output")} chest nearby";
                return false;
            }

            // Fetching wants a specific chest: the nearest one holding something eligible.
            if (fetching)
            {
                // The list is taken to be nearest first. The first chest that is free, holds
                // something movable and can be reached wins, so a closer unreachable chest is
                // skipped.
                foreach (WorkerChest candidate in chests)
                {
                    // A chest another user has open is passed over, not waited on.
                    if (!candidate.Container.IsInUse()
                        && HasSomethingToMove(candidate, null, null)
                        && TryGoTo(candidate, null))
                        return true;
                }
            }
            else if (BeginDeposit(chests))
            {
                return true;
            }

            Reason = noneReason;
            return false;
        }

        private bool BeginDeposit(List<WorkerChest> nearestFirst)
        {
            // How many of each kind the worker holds, biggest pile first.
            var counts = new Dictionary<string, int>();
            // Only carried items passing the filter are counted. Stacks of one kind are summed, so
            // two stacks of 30 rank as 60.
            foreach (ItemDrop.ItemData item in Carried.GetAllItems())
                if (_filter(item))
                    counts[item.m_shared.m_name] = (counts.TryGetValue(item.m_shared.m_name,
                        out int held) ? held : 0) + item.m_stack;

            var kinds = new List<string>(counts.Keys);
            // Descending order, so the biggest pile is placed first. Kinds with equal counts keep
            // no guaranteed order.
            kinds.Sort((x, y) => counts[y].CompareTo(counts[x]));

            foreach (string kind in kinds)
            {
                var holding = new List<WorkerChest>();  // already has this kind
                var empty = new List<WorkerChest>();    // nothing in it
                var other = new List<WorkerChest>();    // holds something else

                foreach (WorkerChest candidate in nearestFirst)
                {
                    Inventory inventory = candidate.Container.GetInventory();
                    if (HoldsKind(inventory, kind))
                        holding.Add(candidate);
                    else if (inventory.NrOfItems() == 0)
                        empty.Add(candidate);
                    else
                        other.Add(candidate);
                }

                // A chest that already holds this kind also takes every other carried kind it
                // already holds, so one trip can empty several piles.
                foreach (WorkerChest chest in holding)
                {
                    // This kind plus every other carried kind the chest already holds.
                    HashSet<string> mine = SharedWithCarried(chest);
                    mine.Add(kind);
                    if (!chest.Container.IsInUse() && HasSomethingToMove(chest, Carried, mine)
                        && TryGoTo(chest, mine))
                        return true;
                }

                // Empty chests come before chests holding other things, which keeps kinds from
                // mixing while space remains. Within each group the nearest chest comes first.
                foreach (List<WorkerChest> rest in new[] { empty, other })
                    foreach (WorkerChest chest in rest)
                    {
                        // A chest without this kind takes only this kind on this trip.
                        var mine = new HashSet<string> { kind };
                        if (!chest.Container.IsInUse()
                            && HasSomethingToMove(chest, Carried, mine)
                            && TryGoTo(chest, mine))
                            return true;
                    }
            }

            return false;
        }

        private bool TryGoTo(WorkerChest chest, HashSet<string> onlyNames)
        {
            // The lambda captures this local. The navigator calls it every frame while walking.
            WorkerChest target = chest;
            if (!_navigator.Begin(chest.name, p => WorkerNavigator.ClosestPointOnColliders(target.gameObject, p)))
                return false;

            _chest = chest;
            // HasSomethingToMove checks capacity only at planning time. Transfer re-checks it,
            // because the chest may fill while the worker walks.
            _onlyNames = onlyNames;  // applied at the chest, not now
            return true;
        }

        private static bool HoldsKind(Inventory inventory, string sharedName)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == sharedName)
                    return true;
            return false;
        }

        /// <summary>The kinds both the carried items and this chest hold.</summary>
        private HashSet<string> SharedWithCarried(WorkerChest chest)
        {
            var carried = new HashSet<string>();
            foreach (ItemDrop.ItemData item in Carried.GetAllItems())
                if (_filter(item))
                    carried.Add(item.m_shared.m_name);

            var shared = new HashSet<string>();
            foreach (ItemDrop.ItemData item in chest.Container.GetInventory().GetAllItems())
                if (carried.Contains(item.m_shared.m_name))
                    shared.Add(item.m_shared.m_name);
            return shared;
        }

        /// <param name="onlyNames">
        /// Which kinds this trip is restricted to, or null for all of them.
        /// </param>
        private bool HasSomethingToMove(WorkerChest chest, Inventory carried, HashSet<string> onlyNames)
        {
            Inventory chestInventory = chest.Container.GetInventory();
            // The direction follows _fetching, which Begin sets before any candidate is checked.
            // When fetching, the carried argument is ignored.
            Inventory origin = _fetching ? chestInventory : carried;
            Inventory target = _fetching ? Carried : chestInventory;

            foreach (ItemDrop.ItemData item in origin.GetAllItems())
            {
                if (!_filter(item))
                    continue;
                if (onlyNames != null && !onlyNames.Contains(item.m_shared.m_name))
                    continue;

                if (Capacity(target, item) > 0)
                    return true;
            }
            return false;
        }

        private int Transfer()
        {
            // Taking network ownership of the chest comes first, so the inventory changes below
            // are made by the owner.
            _chest.GetComponent<ZNetView>().ClaimOwnership();

            Inventory chestInventory = _chest.Container.GetInventory();
            Inventory origin = _fetching ? chestInventory : Carried;
            Inventory target = _fetching ? Carried : chestInventory;
            // Fetches are never restricted by kind; only the deposit trip's set applies.
            HashSet<string> only = _fetching ? null : _onlyNames;

            int moved = 0;
            int remaining = _limit;

            // The loop works on a copy, because RemoveItem changes the origin inventory during
            // iteration.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(origin.GetAllItems()))
            {
                if (!_filter(item))
                    continue;
                if (only != null && !only.Contains(item.m_shared.m_name))
                    continue;

                // The amount is the smallest of the stack, the room in the target and what is left
                // of the limit. Once the limit is used up, every later item is skipped.
                int amount = Math.Min(Math.Min(item.m_stack, Capacity(target, item)), remaining);
                if (amount <= 0)
                    continue;

                // The amount goes in as a clone. The original is only reduced after the add
                // succeeds.
                ItemDrop.ItemData stack = item.Clone();
                stack.m_stack = amount;

                // Anything the target will not take stays behind: the removal is counted
                // only on what AddItem reports.
                if (amount > 0 && target.AddItem(stack))
                {
                    origin.RemoveItem(item, amount);
                    moved += amount;
                    remaining -= amount;
                }
            }

            DvergrWorkersPlugin.Log.LogInfo(
                (_fetching ? "Fetched " : "Deposited ") + moved + " item(s) "
                + (_fetching ? "from " : "into ") + _chest.name);

            return moved;
        }

        private static bool Contains(Inventory inventory, Func<ItemDrop.ItemData, bool> filter)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (filter(item))
                    return true;
            return false;
        }

        /// <summary>How many items would still fit into the inventory, with its size limit respected.</summary>
        private static int Capacity(Inventory inventory, ItemDrop.ItemData item)
        {
            // Free space in the stacks already there, plus a whole stack for each empty
            // slot (the stack size comes from the item being moved).
            return inventory.FindFreeStackSpace(
                       item.m_shared.m_name,
                       item.m_worldLevel)
                   + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
        }
    }
}
