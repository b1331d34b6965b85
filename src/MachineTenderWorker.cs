using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Common work for jobs that feed input into shared machines: smelters,
    /// kilns and the like. The subclass names the prefabs it serves; everything
    /// else - what goes in, how much, where it comes from and where finished
    /// product goes - is read from the machines themselves.
    /// </summary>
    public abstract class MachineTenderWorker : WorkerBrain
    {
        /// <summary>Pause between items fed into a machine.</summary>
        private const float FeedInterval = 0.35f;

        /// <summary>Wait after emptying a machine, before its output is picked up.</summary>
        private const float EmptyWait = 0.8f;
        /// <summary>
        /// Pause between ground pieces picked up at the out point; also the wait before moving on
        /// to feeding.
        /// </summary>
        private const float CollectInterval = 0.3f;

        /// <summary>How many ground pieces to deal with at a time before feeding.</summary>
        private const int MaxCollectTries = 12;

        /// <summary>Distance from the out point within which goods are collected.</summary>
        private const float OutputRadius = 3.5f;

        /// <summary>
        /// With this many empty slots or fewer, carried product is delivered
        /// before more feeding is done.
        /// </summary>
        private const int FullSlots = 2;

        /// <summary>
        /// One round of work at one machine, worked out before walking to it:
        /// how much more fuel it will accept and how much ore. Has to be known
        /// in advance, because what sits in the worker's own bag is often too
        /// little and walking there with it would decide, wrongly, that there
        /// is nothing to do.
        /// </summary>
        private sealed class Need
        {
            public string SharedName;
            public string PrefabName;
            public bool Fuel;
            public int Count;
        }

        private enum Phase
        {
            Plan,
            Fetch,
            Walk,
            Work,
            Deposit
        }

        private enum Stage
        {
            Empty,
            Collect,
            Feed
        }

        private static readonly HashSet<string> LoggedUnknown = new HashSet<string>();

        private Phase _phase;
        private Stage _stage;
        private Smelter _machine;
        private List<Need> _needs = new List<Need>();
        private int _needIndex;
        private bool _fetchActive;
        private bool _pendingOutput;
        private float _timer;
        private int _collectTries;
        private bool _starved;
        private bool _deliverFirst;

        /// <summary>Named the next time this worker stops because of what it lacks.</summary>
        private string _missingFuel = "";
        private readonly HashSet<string> _missingOre = new HashSet<string>();
        private float _lastDiagnostic = -1000f;

        /// <summary>Machines handled this round, so nothing is fed twice.</summary>
        private readonly HashSet<Smelter> _served = new HashSet<Smelter>();
        /// <summary>Machines that could not be walked to this round.</summary>
        private readonly HashSet<Smelter> _unreachable = new HashSet<Smelter>();

        /// <summary>
        /// Names of goods worth carrying to a chest, learned from the machines
        /// themselves rather than being a fixed list per job.
        /// </summary>
        private readonly HashSet<string> _productNames = new HashSet<string>();
        private int _handled;
        private int _handledLastRound;

        /// <summary>Comma-separated prefab names this tender serves.</summary>
        protected abstract string AllowedMachines { get; }

        /// <summary>Reason shown when there are no machines of that kind at all.</summary>
        protected abstract string NoMachinesNote { get; }

        /// <summary>Shared names this worker is ever interested in.</summary>
        private HashSet<string> _wanted = new HashSet<string>();
        private float _wantedAt = -1000f;

        internal override bool WantsItem(string sharedName)
        {
            // Look the machines up only now and again.
            if (Time.time - _wantedAt > 10f)
            {
                _wantedAt = Time.time;
                HashSet<string> wanted = new HashSet<string>();
                foreach (Smelter machine in FindMachines())
                {
                    foreach (Smelter.ItemConversion conv in machine.m_conversion)
                    {
                        if (conv.m_from != null)
                        {
                            wanted.Add(conv.m_from.m_itemData.m_shared.m_name);
                        }
                    }
                    if (machine.m_fuelItem != null && machine.m_maxFuel > 0)
                    {
                        wanted.Add(machine.m_fuelItem.m_itemData.m_shared.m_name);
                    }
                }
                // Swapped in whole so a lookup never sees a half-built set.
                _wanted = wanted;
            }
            return _wanted.Contains(sharedName);
        }

        protected override string IdleStatus()
        {
            // Zero or less reads as plain idle; the count comes from the round that just ended.
            return _handledLastRound <= 0
                ? "Idle"
                : "Idle (handled " + _handledLastRound + " items last round)";
        }

        protected override void OnRoundEnded(bool finished)
        {
            _machine = null;
            // Kept for the idle status after the round; BeginRound resets it to zero when it finds
            // no work.
            _handledLastRound = _handled;
        }

        private bool IsProduct(ItemDrop.ItemData item)
        {
            return item != null && _productNames.Contains(item.m_shared.m_name);
        }

        private bool CarryingProduct()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (IsProduct(item))
                {
                    return true;
                }
            }
            return false;
        }

        // Compares prefab names rather than translated names, so machines are
        // recognised the same way whatever the game's language.
        private static string PrefabOf(Smelter machine)
        {
            ZNetView view = machine.m_nview;
            return Utils.GetPrefabName(view != null ? view.gameObject : machine.gameObject);
        }

        private static bool IsValid(Smelter machine)
        {
            return machine != null && machine.m_nview != null && machine.m_nview.IsValid();
        }

        private static string DisplayName(Smelter machine)
        {
            return PrefabOf(machine).Replace('_', ' ');
        }

        private static IEnumerable<string> OutputNames(Smelter machine)
        {
            foreach (Smelter.ItemConversion conv in machine.m_conversion)
            {
                if (conv.m_to != null)
                {
                    yield return conv.m_to.m_itemData.m_shared.m_name;
                }
            }
        }

        /// <summary>Every machine of this job's kinds inside the job area.</summary>
        private List<Smelter> FindMachines()
        {
            HashSet<string> wanted =
                new HashSet<string>(AllowedMachines.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            List<Smelter> result = new List<Smelter>();
            // Product names are relearned on every scan, so goods from machines that left the area
            // stop counting as product.
            _productNames.Clear();
            foreach (Smelter machine in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
            {
                if (!IsValid(machine) || !InJobArea(machine.transform.position))
                {
                    continue;
                }
                string name = PrefabOf(machine);
                // Another type of machine elsewhere is left alone, so a Charcoal
                // Kiln worker never feeds a smelter or loads its kiln with ore.
                if (!wanted.Contains(name.Trim()))
                {
                    // Logs each unmatched prefab once per game session, since the set is static
                    // and shared by every tender.
                    if (LoggedUnknown.Add(name))
                    {
                        DvergrWorkersPlugin.Log.LogDebug(Role.Name + " ignoring '" + name
                            + "' (not one of its machines)");
                    }
                    continue;
                }
                result.Add(machine);
                foreach (string produced in OutputNames(machine))
                {
                    _productNames.Add(produced);
                }
            }
            return result;
        }

        /// <summary>Output that has been made but not yet collected.</summary>
        private IEnumerable<ItemDrop> ProductDropsNear(Smelter machine)
        {
            if (machine.m_outputPoint == null)
            {
                yield break;
            }
            // Only the goods this machine makes: smelters share an output point
            // and would otherwise carry each other's pieces around.
            HashSet<string> outputs = new HashSet<string>(OutputNames(machine));
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop != null && drop.m_itemData != null
                    && outputs.Contains(drop.m_itemData.m_shared.m_name)
                    && Vector3.Distance(drop.transform.position, machine.m_outputPoint.position) < OutputRadius)
                {
                    yield return drop;
                }
            }
        }

        private bool HasPendingOutput(Smelter machine)
        {
            // Finished goods still inside the machine count as pending as well as pieces lying at
            // its out point.
            if (machine.GetProcessedQueueSize() > 0)
            {
                return true;
            }
            // Any single piece is enough; the loop returns on its first element.
            foreach (ItemDrop drop in ProductDropsNear(machine))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Quantity of an item that is carried already plus what the chests
        /// can still supply.
        /// </summary>
        private int Supply(string sharedName)
        {
            // Counts items carried in the bag as well as what chests can still give, so a bag that
            // already holds fuel still plans for it.
            return Logistics.Carried.CountItems(sharedName, -1, true)
                + Logistics.AvailableTo(sharedName);
        }

        /// <summary>
        /// Work that may actually be done at a machine. Fuel is capped by what
        /// is reachable, and two machines drawing on the same fuel are shared
        /// rather than the first taking all of it.
        /// </summary>
        private List<Need> BuildNeeds(Smelter machine, Dictionary<string, int> fuelUsers = null)
        {
            List<Need> needs = new List<Need>();

            if (machine.m_fuelItem != null && machine.m_maxFuel > 0)
            {
                // Fuel may be fractional; flooring counts only whole items, so 9.5 of 10 leaves 0
                // free and no fuel is planned.
                int free = Mathf.FloorToInt(machine.m_maxFuel - machine.GetFuel());
                string sharedName = machine.m_fuelItem.m_itemData.m_shared.m_name;
                if (free > 0)
                {
                    int supply = Supply(sharedName);
                    int split = 1;
                    if (fuelUsers != null && fuelUsers.TryGetValue(sharedName, out int users))
                    {
                        split = Math.Max(1, users);
                    }
                    if (supply > 0)
                    {
                        // Ceiling share of the reachable fuel per machine still wanting it: 10
                        // supply over 3 users gives (10+2)/3 = 4, so the last machine is not left
                        // with nothing.
                        supply = Math.Min(supply, (supply + split - 1) / split);
                        needs.Add(new Need
                        {
                            SharedName = sharedName,
                            PrefabName = machine.m_fuelItem.gameObject.name,
                            Fuel = true,
                            Count = Math.Min(free, supply)
                        });
                    }
                    else
                    {
                        // Only the latest missing fuel name is kept for the waiting note, while
                        // missing inputs are gathered as a set.
                        _starved = true;
                        _missingFuel = sharedName.Replace("$item_", "");
                    }
                }
            }

            if (machine.m_maxOre > 0)
            {
                // Room left in the ore queue; conversions are filled in list order until it runs
                // out, so an earlier input can take all the space.
                int space = machine.m_maxOre - machine.GetQueueSize();
                bool fed = false;
                foreach (Smelter.ItemConversion conv in machine.m_conversion)
                {
                    if (space <= 0)
                    {
                        break;
                    }
                    if (conv.m_from == null)
                    {
                        continue;
                    }
                    string sharedName = conv.m_from.m_itemData.m_shared.m_name;
                    // Each conversion's need is capped by the room still left, so with 5 free
                    // slots and 8 of the first input the second input gets none.
                    int supply = Math.Min(space, Supply(sharedName));
                    if (supply <= 0)
                    {
                        continue;
                    }
                    fed = true;
                    space -= supply;
                    needs.Add(new Need
                    {
                        SharedName = sharedName,
                        PrefabName = conv.m_from.gameObject.name,
                        Count = supply
                    });
                }
                // Nothing to load is also a reason to wait, not to work at all.
                if (!fed && space > 0)
                {
                    _starved = true;
                    foreach (Smelter.ItemConversion conv in machine.m_conversion)
                    {
                        if (conv.m_from != null)
                        {
                            _missingOre.Add(conv.m_from.m_itemData.m_shared.m_name.Replace("$item_", ""));
                        }
                    }
                }
            }

            return needs;
        }

        /// <summary>True when any machine in the area burns this item as fuel.</summary>
        private static bool IsFuelAnywhere(List<Smelter> machines, string sharedName)
        {
            foreach (Smelter machine in machines)
            {
                if (machine.m_fuelItem != null && machine.m_maxFuel > 0
                    && machine.m_fuelItem.m_itemData.m_shared.m_name == sharedName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Names joined for display, with a trailing "seeds" set apart.</summary>
        private static string JoinNames(IEnumerable<string> names)
        {
            List<string> tidied = new List<string>();
            foreach (string name in names)
            {
                // "turnipseeds" becomes "turnip seeds"; a bare "seeds" of length 5 is left as it
                // is.
                tidied.Add(name.EndsWith("seeds") && name.Length > 5
                    ? name.Substring(0, name.Length - 5) + " seeds" : name);
            }
            // Two names read "a or b", three read "a, b or c"; a single name or none has no
            // separator.
            return tidied.Count <= 1
                ? string.Join("", tidied)
                : string.Join(", ", tidied.GetRange(0, tidied.Count - 1)) + " or " + tidied[tidied.Count - 1];
        }

        private string WaitingNote()
        {
            List<string> parts = new List<string>();
            if (_missingFuel.Length > 0)
            {
                parts.Add(_missingFuel);
            }
            if (_missingOre.Count > 0)
            {
                // More than three missing inputs are summed up as "items" to keep the note short.
                parts.Add(_missingOre.Count <= 3 ? JoinNames(_missingOre) : "items");
            }
            return "Waiting for " + string.Join(" and ", parts) + " in a chest";
        }

        /// <summary>
        /// Only reported when there is nothing at all to do, so it does not add
        /// noise to a normal run of work.
        /// </summary>
        private void LogSupply(List<Smelter> machines)
        {
            // Logged at most once every 120 seconds, however often rounds find nothing to do.
            if (Time.time - _lastDiagnostic < 120f)
            {
                return;
            }
            _lastDiagnostic = Time.time;
            foreach (Smelter machine in machines)
            {
                List<string> lines = new List<string>();
                foreach (Smelter.ItemConversion conv in machine.m_conversion)
                {
                    if (conv.m_from == null)
                    {
                        continue;
                    }
                    string shared = conv.m_from.m_itemData.m_shared.m_name;
                    System.Func<ItemDrop.ItemData, bool> match = (ItemDrop.ItemData i) => i.m_shared.m_name == shared;
                    lines.Add(shared + " carried " + Logistics.Carried.CountItems(shared, -1, true)
                        + ", input " + Logistics.CountInChests(ChestKind.Input, match)
                        + ", output " + Logistics.CountInChests(ChestKind.Output, match)
                        + ", usable " + Logistics.CountAvailable(match));
                }
                DvergrWorkersPlugin.Log.LogInfo(Role.Name + " has nothing to do at " + PrefabOf(machine)
                    + " (queue " + machine.GetQueueSize() + "/" + machine.m_maxOre + "): " + string.Join("; ", lines));
            }
        }

        protected override bool BeginRound()
        {
            _served.Clear();
            _unreachable.Clear();
            _starved = false;
            _missingFuel = "";
            _missingOre.Clear();
            _handled = 0;
            _machine = null;
            _fetchActive = false;
            List<Smelter> machines = FindMachines();
            if (machines.Count == 0)
            {
                _handledLastRound = 0;
                IdleNote = NoMachinesNote;
                return false;
            }
            // Product carried from before is delivered first in the round, and also counts as work
            // so the round starts.
            _deliverFirst = CarryingProduct();
            bool any = _deliverFirst;
            foreach (Smelter machine in machines)
            {
                // BuildNeeds is called here only for its side effect on _starved and the missing
                // names when no machine has work.
                if (HasPendingOutput(machine) || BuildNeeds(machine).Count > 0)
                {
                    any = true;
                    break;
                }
            }
            if (!any)
            {
                _handledLastRound = 0;
                // Null clears any earlier note when nothing is missing.
                IdleNote = _starved ? WaitingNote() : null;
                LogSupply(machines);
                return false;
            }
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo(Role.Name + " round started with " + machines.Count + " machine(s)");
            return true;
        }

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan: return Plan();
                case Phase.Fetch: return Fetch(dt);
                case Phase.Walk: return Walk(dt);
                case Phase.Work: return Work(dt);
                case Phase.Deposit: return Deposit(dt);
            }
            return false;
        }

        private bool Abort(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo(Role.Name + " stopping: " + reason);
            IdleNote = reason;
            EndRound(false);
            return false;
        }

        private bool Plan()
        {
            List<Smelter> machines = FindMachines();

            // Carried product goes to a chest first at the start of a round, or
            // whenever the bag is nearly full.
            if (CarryingProduct() && (_deliverFirst || Logistics.Carried.GetEmptySlots() <= FullSlots))
            {
                _deliverFirst = false;
                return StartDeposit();
            }
            // Count the machines still wanting each kind of fuel, and note what
            // the machines without fuel produce.
            Dictionary<string, int> fuelUsers = new Dictionary<string, int>();
            HashSet<string> producers = new HashSet<string>();
            foreach (Smelter machine in machines)
            {
                if (machine.m_fuelItem != null && machine.m_maxFuel > 0)
                {
                    string shared = machine.m_fuelItem.m_itemData.m_shared.m_name;
                    // Served or unreachable machines and full ones are left out of the fuel count,
                    // so the share is split among those still taking it.
                    if (!_served.Contains(machine) && !_unreachable.Contains(machine)
                        && Mathf.FloorToInt(machine.m_maxFuel - machine.GetFuel()) > 0)
                    {
                        fuelUsers[shared] = fuelUsers.TryGetValue(shared, out int users) ? users + 1 : 1;
                    }
                }
                else
                {
                    foreach (string name in OutputNames(machine))
                    {
                        producers.Add(name);
                    }
                }
            }
            Smelter chosen = null;
            List<Need> chosenNeeds = null;
            bool chosenOutput = false;
            int bestRank = int.MaxValue;
            float bestDistance = float.MaxValue;
            foreach (Smelter machine in machines)
            {
                if (_served.Contains(machine) || _unreachable.Contains(machine))
                {
                    continue;
                }
                bool output = HasPendingOutput(machine);
                List<Need> needs = BuildNeeds(machine, fuelUsers);
                if (!output && needs.Count == 0)
                {
                    continue;
                }
                // A machine that produces goods wanted as fuel elsewhere is
                // where the first trip goes, so the material is there.
                bool feedsOthers = false;
                foreach (string name in OutputNames(machine))
                {
                    // Rank 0 goes to a machine whose output is burnt as fuel by another machine
                    // here, so its goods are ready before the fuel trip.
                    feedsOthers |= producers.Contains(name) && IsFuelAnywhere(machines, name);
                }
                int rank = feedsOthers ? 0 : 1;
                float distance = Vector3.Distance(machine.transform.position, transform.position);
                // Lower rank wins; within a rank the nearest machine to the worker is chosen.
                if (rank < bestRank || (rank == bestRank && distance < bestDistance))
                {
                    bestRank = rank;
                    bestDistance = distance;
                    chosen = machine;
                    chosenNeeds = needs;
                    chosenOutput = output;
                }
            }
            if (chosen != null)
            {
                _machine = chosen;
                _needs = chosenNeeds;
                _pendingOutput = chosenOutput;
                _needIndex = 0;
                _fetchActive = false;
                _phase = Phase.Fetch;
                return true;
            }
            if (CarryingProduct())
            {
                return StartDeposit();
            }
            // A waiting note is set only when nothing was handled this round; otherwise the last
            // idle note is left as is.
            if (_handled == 0 && _starved)
            {
                IdleNote = WaitingNote();
            }
            EndRound(true);
            return false;
        }

        /// <summary>
        /// Brings material for the current machine from chests, at most as much
        /// as it has room for. Nothing is fetched when everything is already
        /// carried, so the walk happens with what the worker's bag holds.
        /// </summary>
        private bool Fetch(float dt)
        {
            if (!IsValid(_machine))
            {
                _phase = Phase.Plan;
                return true;
            }
            if (_fetchActive)
            {
                switch (Logistics.Step(dt))
                {
                    case LogisticsResult.Moving:
                        return true;
                    case LogisticsResult.Failed:
                        DvergrWorkersPlugin.Log.LogInfo(Role.Name + " fetch failed: " + Logistics.Reason);
                        _fetchActive = false;
                        // A failed or finished fetch both move on to the next need; BeginWalk
                        // later trims to what really arrived.
                        _needIndex++;
                        break;
                    default:
                        _fetchActive = false;
                        _needIndex++;
                        break;
                }
            }
            while (_needIndex < _needs.Count)
            {
                Need need = _needs[_needIndex];
                string sharedName = need.SharedName;
                // Only the shortfall beyond what is carried is fetched, so nothing is fetched
                // twice for one need.
                int missing = need.Count - Logistics.Carried.CountItems(sharedName, -1, true);
                if (missing > 0 && Logistics.BeginFetchAny(i => i.m_shared.m_name == sharedName, missing))
                {
                    _fetchActive = true;
                    SetStatus("Fetching " + sharedName.TrimStart('$').Replace("item_", "") + " from a chest");
                    return true;
                }
                _needIndex++;
            }
            return BeginWalk();
        }

        private bool BeginWalk()
        {
            // Trim what the bag does not really hold, in case a chest ran dry
            // while walking for the last item.
            _needs.RemoveAll(n => Logistics.Carried.CountItems(n.SharedName, -1, true) == 0);
            foreach (Need need in _needs)
            {
                need.Count = Math.Min(need.Count, Logistics.Carried.CountItems(need.SharedName, -1, true));
            }
            // With nothing to feed and no output to collect the machine is marked served so Plan
            // does not pick it again.
            if (_needs.Count == 0 && !_pendingOutput)
            {
                _served.Add(_machine);
                _phase = Phase.Plan;
                return true;
            }
            Smelter machine = _machine;
            if (!Navigator.Begin(PrefabOf(machine),
                from => WorkerNavigator.ClosestPointOnColliders(machine.m_nview.gameObject, from)))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to " + PrefabOf(machine) + ", skipping");
                // Unreachable machines are skipped for the rest of the round only; the set is
                // cleared in BeginRound.
                _unreachable.Add(machine);
                _phase = Phase.Plan;
                return true;
            }
            _phase = Phase.Walk;
            SetStatus("Walking to the " + DisplayName(machine));
            return true;
        }

        private bool Walk(float dt)
        {
            if (!IsValid(_machine))
            {
                _phase = Phase.Plan;
                return true;
            }
            switch (Navigator.Step(dt))
            {
                case NavResult.Moving:
                    break;
                case NavResult.Failed:
                    _unreachable.Add(_machine);
                    _phase = Phase.Plan;
                    break;
                default:
                    // Ownership is claimed before the RPCs in Work so the machine's state changes
                    // go through this worker.
                    _machine.m_nview.ClaimOwnership();
                    _phase = Phase.Work;
                    _stage = Stage.Empty;
                    // Short settle delay before the first emptying step.
                    _timer = 0.2f;
                    SetStatus("Tending the " + DisplayName(_machine));
                    break;
            }
            return true;
        }

        private bool Work(float dt)
        {
            if (!IsValid(_machine))
            {
                _phase = Phase.Plan;
                return true;
            }
            Ai.StopMoving();
            FaceMachine();
            _timer -= dt;
            if (_timer > 0f)
            {
                return true;
            }
            switch (_stage)
            {
                case Stage.Empty:
                    // Emptying happens once per visit, then collecting, then feeding, in that
                    // order.
                    if (_machine.GetProcessedQueueSize() > 0)
                    {
                        _machine.m_nview.InvokeRPC("RPC_EmptyProcessed");
                        // Gives the emptied goods time to appear at the out point before
                        // collecting.
                        _timer = EmptyWait;
                    }
                    _stage = Stage.Collect;
                    _collectTries = 0;
                    break;
                case Stage.Collect:
                    CollectOne();
                    break;
                case Stage.Feed:
                    FeedOne();
                    break;
            }
            return true;
        }

        private void CollectOne()
        {
            _timer = CollectInterval;
            ItemDrop drop = null;
            foreach (ItemDrop item in ProductDropsNear(_machine))
            {
                drop = item;
                break;
            }
            // Stops collecting when nothing is left or after twelve tries since the last
            // successful pickup.
            if (drop == null || ++_collectTries > MaxCollectTries)
            {
                _stage = Stage.Feed;
                _timer = 0.1f;
                return;
            }
            drop.RequestOwn();
            // Stack size is read before pickup, since the drop is gone once picked up.
            int stack = drop.m_itemData.m_stack;
            if (Humanoid.Pickup(drop.gameObject, false, false))
            {
                _handled += stack;
                // A successful pickup resets the try counter, so only failures in a row end
                // collecting.
                _collectTries = 0;
            }
        }

        private void FeedOne()
        {
            _timer = FeedInterval;
            // Needs are fed in order; a need of zero is done or was dropped.
            Need need = _needs.Find(n => n.Count > 0);
            if (need == null)
            {
                _served.Add(_machine);
                _phase = Phase.Plan;
                return;
            }
            ItemDrop.ItemData item = null;
            foreach (ItemDrop.ItemData carried in Logistics.Carried.GetAllItems())
            {
                if (carried.m_shared.m_name == need.SharedName)
                {
                    item = carried;
                    break;
                }
            }
            bool accepted = item != null && (need.Fuel
                ? _machine.GetFuel() <= _machine.m_maxFuel - 1f
                : _machine.GetQueueSize() < _machine.m_maxOre
                  && _machine.IsItemAllowed(item.m_dropPrefab.name));
            if (!accepted)
            {
                // The bag holds fewer than planned or the machine is full;
                // drop this need rather than standing still.
                need.Count = 0;
                return;
            }
            Logistics.Carried.RemoveItem(item, 1);
            if (need.Fuel)
            {
                _machine.m_nview.InvokeRPC("RPC_AddFuel");
            }
            else
            {
                // The item's cheated flag is passed on with the input to the machine.
                _machine.m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);
            }
            need.Count--;
            _handled++;
            Animation.PlaySwing();
        }

        private void FaceMachine()
        {
            Vector3 toMachine = _machine.transform.position - transform.position;
            toMachine.y = 0f;
            if (toMachine.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(toMachine.normalized);
                Ai.LookTowards(toMachine);
            }
        }

        private bool StartDeposit()
        {
            if (!CarryingProduct())
            {
                _phase = Phase.Plan;
                return true;
            }
            if (!Logistics.BeginDeposit(IsProduct, ChestKind.Output))
            {
                return Abort(Logistics.Reason);
            }
            _phase = Phase.Deposit;
            SetStatus("Delivering product to a chest");
            return true;
        }

        private bool Deposit(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving:
                    return true;
                case LogisticsResult.Failed:
                    return Abort(Logistics.Reason);
            }
            // Reaching the chests but moving nothing means no room in output chests, so the round
            // stops instead of looping.
            if (Logistics.Transferred == 0)
            {
                return Abort("Output chests are full");
            }
            // Deposits repeat until no product is left in the bag.
            if (CarryingProduct())
            {
                return StartDeposit();
            }
            _phase = Phase.Plan;
            return true;
        }
    }
}
