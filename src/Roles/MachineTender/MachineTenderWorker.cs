/*
 * Runs a worker that tends fuel- and ore-fed machines in its job area, one round at a time.
 * BeginRound resets the per-round state and starts a round only if some machine has output to
 * clear or inputs to bring, product is carried, or a subclass gathering trip is pending. RunTask
 * then steps a phase machine: Plan picks one machine, Fetch pulls its inputs from chests, Walk
 * goes to it, Work empties, collects, picks up and feeds, and Deposit carries product to a chest.
 * Plan also hands off to Gather when a trip is pending. The chosen machine and its needs pass from
 * phase to phase, while the served and unreachable sets keep Plan from choosing the same machine
 * twice in a round.
 */
using System.Collections.Generic;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Roles.MachineTender
{
    // Fuel this machine now, and ore if one of its recipes has some to run on.
    public abstract class MachineTenderWorker : WorkerBrain
    {
        /// <summary>
        /// Comma-separated prefab names. FindMachines drops empty entries and trims each one, so
        /// "a, b,,c" yields a, b and c.
        /// </summary>
        protected abstract string AllowedMachines { get; }
        /// <summary>
        /// Shown as the idle note when a round finds no machines and no gathering is pending.
        /// </summary>
        protected abstract string NoMachinesNote { get; }

        /// <summary>
        /// Seconds between single items in the Feed stage.
        /// </summary>
        const float FeedInterval = 0.35f;
        /// <summary>
        /// Pause after the machine is told to empty its processed queue, before the Collect stage
        /// starts looking for drops.
        /// </summary>
        const float EmptyWait = 0.8f;

        /// <summary>
        /// Tick length for both the Collect and PickUp stages.
        /// </summary>
        const float CollectInterval = 0.3f;
        /// <summary>
        /// Found drops that may be tried without a successful pickup before the stage gives up. A
        /// success resets the count.
        /// </summary>
        const int MaxCollectTries = 12;

        /// <summary>
        /// Metres from the output point within which a matching drop counts as this machine's
        /// product.
        /// </summary>
        const float OutputRadius = 3.5f;
        /// <summary>
        /// Plan delivers carried product ahead of the next load once two or fewer inventory slots
        /// are empty.
        /// </summary>
        const int FullSlots = 2;

        // What it is dropping onto the ground — Smelter.SpawnOutput launches it from its output point.
        static IEnumerable<ItemDrop> ProductDropsNear(Smelter machine)
        {
            // With no output point there is nothing to measure against, so nothing is reported.
            if (machine.m_outputPoint == null)
                yield break;

            // A product only counts if it is one this machine makes. Two of a kind fire inside the same
            // radius, so anything looser grabs what the neighbour just dropped.
            var outputs = new HashSet<string>();
            // Output names go into a set so that each world drop costs one lookup.
            foreach (string name in OutputNames(machine))
                outputs.Add(name);

            // Scans every item drop in the world lazily, so a caller that stops early ends the
            // scan there.
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop != null && drop.m_itemData != null
                    && outputs.Contains(drop.m_itemData.m_shared.m_name)
                    && Vector3.Distance(drop.transform.position, machine.m_outputPoint.position) < OutputRadius)
                    yield return drop;
            }
        }

        /// <summary>
        /// Only the first MoveNext is taken, so the drop scan stops at the first match rather than
        /// walking every drop.
        /// </summary>
        static bool HasPendingOutput(Smelter machine)
            => machine.GetProcessedQueueSize() > 0 || ProductDropsNear(machine) is var e && e.GetEnumerator().MoveNext();

        /// <summary>
        /// Cache of every input and fuel name the served machines take. The -1000 start forces a
        /// rebuild on the first call.
        /// </summary>
        HashSet<string> _wanted = new HashSet<string>();
        float _wantedAt = -1000f;

        internal override bool WantsItem(string sharedName)
        {
            // Rebuilt at most every ten seconds. Between rebuilds, answers come from the previous
            // set.
            if (Time.time - _wantedAt > 10f)
            {
                _wantedAt = Time.time;
                // Built into a fresh set and swapped in whole, so the cached set is never left
                // half-filled.
                var wanted = new HashSet<string>();
                foreach (Smelter machine in FindMachines())
                {
                    foreach (Smelter.ItemConversion recipe in machine.m_conversion)
                    {
                        if (recipe.m_from != null)
                            wanted.Add(recipe.m_from.m_itemData.m_shared.m_name);
                    }
                    // A fuel item counts only if the machine actually holds fuel.
                    if (machine.m_fuelItem != null && machine.m_maxFuel > 0)
                        wanted.Add(machine.m_fuelItem.m_itemData.m_shared.m_name);
                }
                _wanted = wanted;
            }
            return _wanted.Contains(sharedName);
        }

        /// <summary>
        /// What can be had for an item: the carried count plus what Logistics reports as available.
        /// </summary>
        int Supply(string sharedName) => Logistics.Carried.CountItems(sharedName) + Logistics.AvailableTo(sharedName);

        /// <summary>
        /// Counted around the machine's networked object.
        /// </summary>
        static int GroundCount(Smelter machine, string sharedName)
            => GroundItems.CountNear(machine.m_nview.gameObject, sharedName);

        /// <summary>
        /// Lists what to bring to one machine, capped by free capacity and by supply. A side effect
        /// is that shortages set _starved and the missing names. Only Plan passes fuelUsers, so
        /// BeginRound's check does not split fuel.
        /// </summary>
        List<Need> BuildNeeds(Smelter machine, Dictionary<string, int> fuelUsers = null)
        {
            var needs = new List<Need>();

            if (machine.m_fuelItem != null && machine.m_maxFuel > 0)
            {
                // Whole units of free fuel room: with m_maxFuel 20 and fuel 17.5, want is 2.
                int want = Mathf.FloorToInt(machine.m_maxFuel - machine.GetFuel());
                string part = machine.m_fuelItem.m_itemData.m_shared.m_name;
                if (want > 0)
                {
                    // Two burners that are low at once may both be told there is more than there is.
                    // Split it between them.
                    int have = Supply(part);
                    int sharing = 1;
                    if (fuelUsers != null && fuelUsers.TryGetValue(part, out int n)) sharing = Mathf.Max(1, n);
                    // Ceiling share of the supply. With 7 available and 2 burners sharing, min(7,
                    // 4) gives 4, and fuel lying near this machine is added on top. With sharing
                    // 1, nothing changes.
                    have = Mathf.Min(have, (have + sharing - 1) / sharing) + GroundCount(machine, part);
                    if (have > 0)
                        needs.Add(new Need { SharedName = part, PrefabName = machine.m_fuelItem.gameObject.name, Fuel = true, Count = Mathf.Min(want, have) });
                    else
                    {
                        // Only the last machine found short keeps its fuel name.
                        _starved = true;
                        _missingFuel = part;
                    }
                }
            }

            // Ore needs apply only to machines with an ore queue.
            if (machine.m_maxOre > 0)
            {
                // Free queue slots. Recipes claim them in order, so with 10 free and 6 of the
                // first input, the second recipe can take at most 4.
                int space = machine.m_maxOre - machine.GetQueueSize();
                bool asked = false;
                foreach (Smelter.ItemConversion recipe in machine.m_conversion)
                {
                    if (space <= 0) break;
                    if (recipe.m_from == null) continue;

                    string part = recipe.m_from.m_itemData.m_shared.m_name;
                    // Unlike fuel, ore supply is not split between machines.
                    int count = Mathf.Min(space, Supply(part) + GroundCount(machine, part));
                    if (count <= 0) continue;

                    asked = true;
                    space -= count;
                    needs.Add(new Need { SharedName = part, PrefabName = recipe.m_from.gameObject.name, Count = count });
                }
                // Starved only when no recipe found any supply and room is still left.
                if (!asked && space > 0)
                {
                    _starved = true;
                    // Every part this machine runs on: it is starved only once all of them are short.
                    foreach (Smelter.ItemConversion recipe in machine.m_conversion)
                    {
                        // Every input is named, because supply of any one of them would have ended
                        // the shortage.
                        if (recipe.m_from != null) _missingOre.Add(recipe.m_from.m_itemData.m_shared.m_name);
                    }
                }
            }

            return needs;
        }

        // What it is low on.
        string _missingFuel = "";
        readonly HashSet<string> _missingOre = new HashSet<string>();

        /// <summary>
        /// Copies into a list for Text.JoinOr.
        /// </summary>
        static string JoinNames(IEnumerable<string> names)
        {
            var list = new List<string>();
            list.AddRange(names);
            return Text.JoinOr(list);
        }

        /// <summary>
        /// Fuel name first, then ore names joined with "or" when there are three or fewer, or a
        /// generic token otherwise; both parts are joined with "and".
        /// </summary>
        string WaitingNote()
        {
            var parts = new List<string>();
            if (_missingFuel.Length > 0) parts.Add(_missingFuel);
            if (_missingOre.Count > 0) parts.Add(_missingOre.Count <= 3 ? JoinNames(_missingOre) : "$dw_items");
            return Text.Of("$dw_status_waiting_for", Text.JoinAnd(parts));
        }

        /// <summary>
        /// Whether any listed machine burns the named item as fuel.
        /// </summary>
        static bool IsFuelAnywhere(List<Smelter> machines, string sharedName)
        {
            foreach (Smelter machine in machines)
            {
                if (machine.m_fuelItem != null && machine.m_maxFuel > 0 && machine.m_fuelItem.m_itemData.m_shared.m_name == sharedName)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Inputs for the chosen machine. Fetch walks them by _needIndex, and Work later counts
        /// them down.
        /// </summary>
        List<Need> _needs = new List<Need>();
        bool _pendingOutput;
        int _needIndex;
        /// <summary>
        /// True while a Logistics fetch started by Fetch is still being stepped.
        /// </summary>
        bool _fetchActive;
        Phase _phase;
        Stage _stage;
        Smelter _machine;
        float _timer;
        int _collectTries;
        /// <summary>
        /// Machines finished or skipped this round. Plan ignores them until BeginRound clears the
        /// set.
        /// </summary>
        readonly HashSet<Smelter> _served = new HashSet<Smelter>();
        readonly HashSet<Smelter> _unreachable = new HashSet<Smelter>();
        /// <summary>
        /// Refilled on each FindMachines call from the recipes of the machines it returns.
        /// </summary>
        readonly HashSet<string> _productNames = new HashSet<string>();

        /// <summary>
        /// Static, so an ignored prefab is logged only once per process, across all workers.
        /// </summary>
        static readonly HashSet<string> LoggedUnknown = new HashSet<string>();

        /// <summary>
        /// Gathering hooks. By default nothing is gathered, and Plan never enters the Gather phase.
        /// </summary>
        protected virtual bool BeginGather() => false;
        protected virtual bool Gather(float dt) => false;
        protected virtual bool GatherAfterMachines => false;
        protected virtual bool IsGatheredProduct(ItemDrop.ItemData item) => false;
        /// <summary>
        /// Lets subclass gathering count toward the round's handled total.
        /// </summary>
        protected void AddHandled(int count) { _handled += count; }

        // Things this worker gathers rather than makes: once everything it serves is run, they go back
        // into a chest.
        protected virtual bool IsSurplus(ItemDrop.ItemData item) => false;

        /// <summary>
        /// A product is either a known machine output or something the subclass says it gathered.
        /// </summary>
        bool IsProduct(ItemDrop.ItemData item)
            => item != null && (_productNames.Contains(item.m_shared.m_name) || IsGatheredProduct(item));
        bool CarryingSurplus()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (IsSurplus(item)) return true;
            }
            return false;
        }
        bool CarryingProduct()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (IsProduct(item)) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the networked object's prefab name and falls back to the machine's own object.
        /// </summary>
        static string PrefabOf(Smelter machine)
        {
            ZNetView nview = machine.m_nview;
            return nview != null ? Utils.GetPrefabName(nview.gameObject) : Utils.GetPrefabName(machine.gameObject);
        }

        static bool IsValid(Smelter machine) => machine != null && machine.m_nview != null && machine.m_nview.IsValid();
        static string DisplayName(Smelter machine) => Text.NameOf(machine.gameObject);

        // The names of every product a machine hands back.
        static IEnumerable<string> OutputNames(Smelter machine)
        {
            foreach (Smelter.ItemConversion recipe in machine.m_conversion)
            {
                if (recipe.m_to != null) yield return recipe.m_to.m_itemData.m_shared.m_name;
            }
        }

        // Every machine this worker serves: its prefab is one of those their options name, the object
        // itself still exists, and it stands in the job area.
        List<Smelter> FindMachines()
        {
            // The option string is split and trimmed on every call, so option changes take effect
            // at the next plan.
            var names = new HashSet<string>();
            foreach (string part in AllowedMachines.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
                names.Add(part.Trim());
            var machines = new List<Smelter>();
            // Cleared here, so product names always match the machines just found.
            _productNames.Clear();
            foreach (Smelter machine in Scene.Smelters.All)
            {
                // Destroyed, unsynced or out-of-area machines are skipped before any name check.
                if (!SceneObjects<Smelter>.IsLive(machine) || !IsValid(machine)) continue;
                if (!InJobArea(machine.transform.position)) continue;

                string prefab = PrefabOf(machine);
                if (!names.Contains(prefab.Trim()))
                {
                    // Add returns false for a name already present, which limits the log to one
                    // line per prefab.
                    if (LoggedUnknown.Add(prefab))
                        DvergrWorkersPlugin.Log.LogDebug(Role.Name + " ignoring '" + prefab + "' (not one of its machines)");
                    continue;
                }

                machines.Add(machine);
                // Its own recipes teach it which dropped items are its products.
                foreach (string name in OutputNames(machine)) _productNames.Add(name);
            }
            return machines;
        }

        float _lastDiagnostic = -1000f;

        /// <summary>
        /// Logs per-input supply for each idle machine at most once every 120 seconds.
        /// </summary>
        void LogSupply(List<Smelter> machines)
        {
            if (Time.time - _lastDiagnostic < 120f) return;
            _lastDiagnostic = Time.time;
            foreach (Smelter machine in machines)
            {
                var parts = new List<string>();
                foreach (Smelter.ItemConversion recipe in machine.m_conversion)
                {
                    if (recipe.m_from == null) continue;
                    string shared = recipe.m_from.m_itemData.m_shared.m_name;
                    parts.Add(shared + " carried " + Logistics.Carried.CountItems(shared) + ", input "
                        + Logistics.CountInChests(ChestKind.Input, i => i.m_shared.m_name == shared) + ", output "
                        + Logistics.CountInChests(ChestKind.Output, i => i.m_shared.m_name == shared) + ", usable "
                        + Logistics.CountAvailable(i => i.m_shared.m_name == shared) + ", on the ground "
                        + GroundCount(machine, shared));
                }
                DvergrWorkersPlugin.Log.LogInfo(Role.Name + " has nothing to do at " + PrefabOf(machine) + " (queue "
                    + machine.GetQueueSize() + "/" + machine.m_maxOre + "): " + string.Join("; ", parts));
            }
        }

        /// <summary>
        /// Records why, ends the round unfinished, and returns false so RunTask stops.
        /// </summary>
        bool Abort(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo(Role.Name + " stopping: " + Text.Show(reason));
            IdleNote = reason;
            EndRound(false);
            return false;
        }

        /// <summary>
        /// Clears all per-round state first, so nothing from the last round leaks into planning.
        /// </summary>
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

            // Asked before machines are looked up, so a worker with gathering to do starts a round
            // even without machines.
            _gatherPending = BeginGather();
            _depositSurplus = false;

            List<Smelter> machines = FindMachines();
            if (machines.Count == 0 && !_gatherPending)
            {
                _handledLastRound = 0;
                IdleNote = NoMachinesNote;
                return false;
            }

            // Product carried at round start is delivered on the first Plan.
            _deliverFirst = CarryingProduct();
            bool anything = _deliverFirst || _gatherPending;
            foreach (Smelter machine in machines)
            {
                // Stops at the first machine with work, so _starved reflects only the machines
                // checked up to that point.
                if (HasPendingOutput(machine) || BuildNeeds(machine).Count > 0) { anything = true; break; }
            }
            if (!anything)
            {
                _handledLastRound = 0;
                // Without a starvation reason the idle note is cleared.
                IdleNote = _starved ? WaitingNote() : null;
                LogSupply(machines);
                return false;
            }

            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo(Role.Name + " round started with " + machines.Count + " machine(s)");
            return true;
        }

        bool _starved;

        /// <summary>
        /// Saves the round's handled count for the idle status.
        /// </summary>
        protected override void OnRoundEnded(bool finished)
        {
            _machine = null;
            _handledLastRound = _handled;
        }

        protected override string IdleStatus()
            => _handledLastRound > 0 ? Text.Of("$dw_status_idle_handled", _handledLastRound) : "$dw_status_idle";

        /// <summary>
        /// True keeps the round going. Phase handlers return false only once the round has ended.
        /// </summary>
        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan: return Plan();
                case Phase.Fetch: return Fetch(dt);
                case Phase.Walk: return Walk(dt);
                case Phase.Work: return Work(dt);
                case Phase.Deposit: return Deposit(dt);
                case Phase.Gather: return GatherPhase(dt);
            }
            return false;
        }

        bool _gatherPending;
        int _handled;
        int _handledLastRound;
        bool _deliverFirst;
        bool _depositSurplus;

        bool Plan()
        {
            List<Smelter> machines = FindMachines();

            // Output is delivered before the next load is fetched when asked to, or when carrying space
            // runs short.
            if (CarryingProduct() && (_deliverFirst || Logistics.Carried.GetEmptySlots() <= FullSlots))
            {
                // Cleared so that only the first Plan forces an early delivery.
                _deliverFirst = false;
                return StartDeposit();
            }

            // A gathering trip declared alongside machine fetches would go before the deposit pass below can
            // clear carried product, trapping the worker in a gather/deliver loop while hungry machines wait.
            if (_gatherPending && !GatherAfterMachines)
            {
                _gatherPending = false;
                _phase = Phase.Gather;
                return true;
            }

            // Counts machines still to visit that have at least one whole unit of fuel room, per
            // fuel item, so BuildNeeds can split supply between them.
            var fuelUsers = new Dictionary<string, int>();
            var outputsAround = new HashSet<string>();
            foreach (Smelter machine in machines)
            {
                if (machine.m_fuelItem == null || machine.m_maxFuel <= 0) continue;
                string part = machine.m_fuelItem.m_itemData.m_shared.m_name;
                if (!_served.Contains(machine) && !_unreachable.Contains(machine)
                    && Mathf.FloorToInt(machine.m_maxFuel - machine.GetFuel()) > 0)
                {
                    fuelUsers[part] = fuelUsers.TryGetValue(part, out int count) ? count + 1 : 1;
                }
            }

            // Outputs of machines that burn no fuel. Only these can rank as fuel makers below.
            foreach (Smelter machine in machines)
            {
                if (machine.m_fuelItem != null && machine.m_maxFuel > 0) continue;
                foreach (string name in OutputNames(machine)) outputsAround.Add(name);
            }

            Smelter chosen = null;
            List<Need> chosenNeeds = null;
            bool chosenPending = false;
            int chosenRank = int.MaxValue;
            float chosenDistance = float.MaxValue;

            // Picks the lowest rank and, within a rank, the machine nearest to the worker.
            foreach (Smelter machine in machines)
            {
                if (_served.Contains(machine) || _unreachable.Contains(machine)) continue;

                bool pending = HasPendingOutput(machine);
                List<Need> needs = BuildNeeds(machine, fuelUsers);
                if (!pending && needs.Count == 0) continue;

                // A machine whose product fuels another machine goes first.
                bool makesFuel = false;
                // For example, a fuel-less machine whose product is another listed machine's fuel
                // item gets rank 0.
                foreach (string name in OutputNames(machine))
                    makesFuel |= outputsAround.Contains(name) && IsFuelAnywhere(machines, name);
                int rank = makesFuel ? 0 : 1;

                float distance = Vector3.Distance(machine.transform.position, transform.position);
                if (rank < chosenRank || (rank == chosenRank && distance < chosenDistance))
                {
                    chosenRank = rank;
                    chosenDistance = distance;
                    chosen = machine;
                    chosenNeeds = needs;
                    chosenPending = pending;
                }
            }

            if (chosen != null)
            {
                _machine = chosen;
                _needs = chosenNeeds;
                _pendingOutput = chosenPending;
                _needIndex = 0;
                _fetchActive = false;
                _phase = Phase.Fetch;
                return true;
            }

            // Reached when gathering waits until machines are done, or when no machine has work
            // left.
            if (_gatherPending)
            {
                _gatherPending = false;
                _phase = Phase.Gather;
                return true;
            }

            // Anything still carried is delivered before the round can end.
            if (CarryingProduct()) return StartDeposit();

            // Gathered things still in hand and nothing left to be asked (or none more accepted): into a
            // chest before the round ends rather than being carried as dead weight.
            if (CarryingSurplus() && StartSurplusDeposit()) return true;

            // The waiting note is shown only when the round achieved nothing.
            if (_handled == 0 && _starved) IdleNote = WaitingNote();
            EndRound(true);
            return false;
        }

        /// <summary>
        /// Leaves for Plan if the machine disappears mid-fetch.
        /// </summary>
        bool Fetch(float dt)
        {
            if (!IsValid(_machine)) { _phase = Phase.Plan; return true; }

            // Steps the running fetch to completion. A failure is logged and the next need is
            // tried, since BeginWalk later trims needs to what is actually usable.
            if (_fetchActive)
            {
                LogisticsResult moved = Logistics.Step(dt);
                if (moved == LogisticsResult.Moving) return true;
                if (moved == LogisticsResult.Failed)
                    DvergrWorkersPlugin.Log.LogInfo(Role.Name + " fetch failed: " + Text.Show(Logistics.Reason));
                _fetchActive = false;
                _needIndex++;
            }

            while (_needIndex < _needs.Count)
            {
                Need need = _needs[_needIndex];
                // Items already carried or lying by the machine reduce what is fetched.
                int missing = need.Count - Usable(need.SharedName);
                // A fetch that cannot start skips to the next need.
                if (missing > 0
                    && Logistics.BeginFetchAny(i => i.m_shared.m_name == need.SharedName, missing))
                {
                    _fetchActive = true;
                    SetStatus(Text.Of("$dw_status_fetching_from_chest", need.SharedName));
                    return true;
                }
                _needIndex++;
            }

            return BeginWalk();
        }

        /// <summary>
        /// Drops needs with nothing usable and caps the rest: a need of 5 with 3 carried and none
        /// on the ground becomes 3.
        /// </summary>
        bool BeginWalk()
        {
            _needs.RemoveAll(n => Usable(n.SharedName) == 0);
            foreach (Need n in _needs) n.Count = Mathf.Min(n.Count, Usable(n.SharedName));

            // With nothing to feed and nothing to collect, the machine is marked served without
            // walking there.
            if (_needs.Count == 0 && !_pendingOutput)
            {
                _served.Add(_machine);
                _phase = Phase.Plan;
                return true;
            }

            Smelter machine = _machine;
            // The target is the point on the machine's colliders closest to wherever the walk
            // starts from.
            if (!Navigator.Begin(PrefabOf(machine),
                from => WorkerNavigator.ClosestPointOnColliders(machine.m_nview.gameObject, from)))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to " + PrefabOf(machine) + ", skipping");
                _unreachable.Add(machine);
                _phase = Phase.Plan;
                return true;
            }

            _phase = Phase.Walk;
            SetStatus(Text.Of("$dw_status_walking_to_the", DisplayName(machine)));
            return true;
        }

        bool Walk(float dt)
        {
            if (!IsValid(_machine)) { _phase = Phase.Plan; return true; }

            // Any result other than Moving or Failed counts as arrival.
            switch (Navigator.Step(dt))
            {
                case NavResult.Moving:
                    break;
                case NavResult.Failed:
                    _unreachable.Add(_machine);
                    _phase = Phase.Plan;
                    break;
                default:
                    // Ownership is claimed before the RPCs sent in Work.
                    _machine.m_nview.ClaimOwnership();
                    _phase = Phase.Work;
                    _stage = Stage.Empty;
                    _timer = 0.2f;
                    SetStatus(Text.Of("$dw_status_tending", DisplayName(_machine)));
                    break;
            }
            return true;
        }

        // What it is standing next to counts as well.
        int Usable(string sharedName)
            => Logistics.Carried.CountItems(sharedName) + GroundCount(_machine, sharedName);

        /// <summary>
        /// Stops and faces the machine every tick. The current stage runs only when the timer runs
        /// out, and each stage sets the next timer.
        /// </summary>
        bool Work(float dt)
        {
            if (!IsValid(_machine)) { _phase = Phase.Plan; return true; }

            Ai.StopMoving();
            FaceMachine();

            _timer -= dt;
            if (_timer > 0f) return true;

            switch (_stage)
            {
                case Stage.Empty:
                    if (_machine.GetProcessedQueueSize() > 0)
                    {
                        _machine.m_nview.InvokeRPC("RPC_EmptyProcessed");
                        _timer = EmptyWait;
                    }
                    // Collect runs even when nothing was processed, picking up product already
                    // lying there.
                    _stage = Stage.Collect;
                    _collectTries = 0;
                    break;

                case Stage.Collect:
                    CollectOne();
                    break;

                case Stage.PickUp:
                    PickUpOne();
                    break;

                case Stage.Feed:
                    FeedOne();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Takes the first product drop each tick. The stage moves on when no drop is left or after
        /// MaxCollectTries found drops go without a successful pickup.
        /// </summary>
        void CollectOne()
        {
            _timer = CollectInterval;

            ItemDrop drop = null;
            foreach (ItemDrop d in ProductDropsNear(_machine))
            {
                drop = d;
                break;
            }

            if (drop == null || ++_collectTries > MaxCollectTries)
            {
                _stage = Stage.PickUp;
                _collectTries = 0;
                _timer = 0.1f;
                return;
            }

            // Someone else's drop takes a few goes to register a claim on, like any other item.
            drop.RequestOwn();
            // Read before Pickup so the handled count uses the stack as it lay.
            int stack = drop.m_itemData.m_stack;
            if (Humanoid.Pickup(drop.gameObject, false, false))
            {
                _handled += stack;
                _collectTries = 0;
                Animation.PlayPickup();
            }
        }

        /// <summary>
        /// Handles one need per tick, taking from the ground near the machine up to what that need
        /// still lacks. A need with no drop, or with tries used up, is skipped in the same tick,
        /// and Feed starts once none remain.
        /// </summary>
        void PickUpOne()
        {
            _timer = CollectInterval;
            foreach (Need need in _needs)
            {
                int missing = need.Count - need.PickedUp;
                if (missing <= 0) continue;

                ItemDrop drop = GroundItems.FirstNear(_machine.m_nview.gameObject, need.SharedName);
                // The try count is not reset when moving on, so once it passes the limit, later
                // needs are skipped too.
                if (drop == null || ++_collectTries > MaxCollectTries) continue;

                int taken = GroundItems.Take(Humanoid, drop, missing);
                if (taken > 0)
                {
                    need.PickedUp += taken;
                    _collectTries = 0;
                    Animation.PlayPickup();
                }
                return;
            }
            _stage = Stage.Feed;
            _timer = 0.1f;
        }

        // One item at a time, too — the inputs the smelters trigger would otherwise all fire before
        // the ore physically leaves the inventory, and the queue then accepts far more than it holds.
        void FeedOne()
        {
            _timer = FeedInterval;

            // Needs are fed in list order. When none has a count left, the machine is served and
            // Plan runs again.
            Need need = _needs.Find(n => n.Count > 0);
            if (need == null) { _served.Add(_machine); _phase = Phase.Plan; return; }

            ItemDrop.ItemData item = null;
            foreach (ItemDrop.ItemData i in Logistics.Carried.GetAllItems())
            {
                if (i.m_shared.m_name == need.SharedName) { item = i; break; }
            }

            // Full or not taking it any more moves on — the queue could have filled between the plan
            // and now.
            if (item == null
                || (need.Fuel
                    ? _machine.GetFuel() > _machine.m_maxFuel - 1
                    : _machine.GetQueueSize() >= _machine.m_maxOre || !_machine.IsItemAllowed(item.m_dropPrefab.name)))
            {
                need.Count = 0;
                return;
            }

            // One item leaves the inventory per tick, and the matching RPC follows.
            Logistics.Carried.RemoveItem(item, 1);
            if (need.Fuel)
                _machine.m_nview.InvokeRPC("RPC_AddFuel");
            else
                _machine.m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab.name, item.m_cheated);

            need.Count--;
            _handled++;
            Animation.PlaySwing();
        }

        /// <summary>
        /// Skipped when within about 0.1 m horizontally, where the direction is not usable.
        /// </summary>
        void FaceMachine()
        {
            Vector3 toMachine = _machine.transform.position - transform.position;
            toMachine.y = 0f;
            if (toMachine.sqrMagnitude <= 0.01f) return;

            Character.SetLookDir(toMachine.normalized);
            Ai.LookTowards(toMachine);
        }

        /// <summary>
        /// If BeginDeposit cannot start, the round is aborted with the Logistics reason.
        /// </summary>
        bool StartDeposit()
        {
            if (!CarryingProduct())
            {
                _phase = Phase.Plan;
                return true;
            }
            if (!Logistics.BeginDeposit(IsProduct, ChestKind.Output))
                return Abort(Logistics.Reason);

            _depositSurplus = false;
            _phase = Phase.Deposit;
            SetStatus("$dw_status_delivering_product");
            return true;
        }

        // Gathered things this worker has nothing left to put them to: back into the input chest first,
        // the output chest otherwise.
        bool StartSurplusDeposit()
        {
            // Tries an input chest first and an output chest only if that cannot start.
            if (!Logistics.BeginDeposit(i => IsSurplus(i), ChestKind.Input)
                && !Logistics.BeginDeposit(i => IsSurplus(i), ChestKind.Output))
                return false;

            _depositSurplus = true;
            _phase = Phase.Deposit;
            SetStatus("$dw_status_storing_spares");
            return true;
        }

        /// <summary>
        /// The subclass returns false when its trip is over, and Plan runs again.
        /// </summary>
        bool GatherPhase(float dt)
        {
            if (!Gather(dt)) _phase = Phase.Plan;
            return true;
        }

        /// <summary>
        /// A failed deposit aborts the round with the Logistics reason.
        /// </summary>
        bool Deposit(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed: return Abort(Logistics.Reason);
            }

            // Everything that could go in is in. Back for the rest at once if product is still carried;
            // what no chest can still take is what the round ends on.
            if (Logistics.Transferred == 0)
            {
                // Nothing moved: leftover surplus ends the round as finished, but leftover product
                // aborts with the output chest full.
                if (_depositSurplus) { EndRound(true); return false; }
                return Abort("$dw_reason_output_full");
            }
            // Some went in, so another trip is started for what is still carried.
            if (CarryingProduct()) return StartDeposit();
            _phase = Phase.Plan;
            return true;
        }

        /// <summary>
        /// Count is how many items are left to feed and shrinks as Feed works. PickedUp is how many
        /// were taken from the ground.
        /// </summary>
        sealed class Need
        {
            public string SharedName;
            public string PrefabName;
            public bool Fuel;
            public int Count;
            public int PickedUp;
        }

        /// <summary>
        /// Round-level steps, dispatched by RunTask.
        /// </summary>
        enum Phase { Plan, Fetch, Walk, Work, Deposit, Gather }
        /// <summary>
        /// Steps of the Work phase at the machine, in the order they run.
        /// </summary>
        enum Stage { Empty, Collect, PickUp, Feed }
    }
}
