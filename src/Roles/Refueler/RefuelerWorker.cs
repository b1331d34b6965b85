using System.Collections.Generic;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Roles.Refueler
{
    /// <summary>
    /// Keeps fires, kilns, cookers, smelters and shield generators fed: walk to
    /// the nearest one that needs fuel, pick up fuel lying next to it, add fuel
    /// one unit at a time from what is carried, and carry home what is left.
    /// </summary>
    public class RefuelerWorker : WorkerBrain
    {
        /// <summary>
        /// Plan picks a fire and may Fetch first, then Walk, PickUp and Work, then back to Plan.
        /// Plan goes to Return when nothing is left to serve but fuel is carried.
        /// </summary>
        private enum Phase { Plan, Fetch, Walk, Work, Return, PickUp }

        private const float AddInterval = 0.35f;

        private const float PickUpInterval = 0.3f;

        /// <summary>
        /// So a stack that will not come up is not tried forever.
        /// </summary>
        private const int MaxPickUpTries = 12;

        private Phase _phase;
        private Component _fire;
        private string _fuelShared;
        private int _toAdd;
        private float _timer;
        /// <summary>
        /// Reset on every successful take, so MaxPickUpTries bounds consecutive failures: 12 at
        /// PickUpInterval is about 3.6 s.
        /// </summary>
        private int _pickUpTries;
        private int _pickedUp;
        private bool _starved;

        /// <summary>
        /// Fires stoked this round. Each is served at most once per round, even if it drops below
        /// the threshold again.
        /// </summary>
        private readonly HashSet<Component> _served = new HashSet<Component>();

        /// <summary>
        /// Fires this round with no reachable spot beside them, skipped so the
        /// round can go on to the others.
        /// </summary>
        private readonly HashSet<Component> _unreachable = new HashSet<Component>();

        /// <summary>Shared names the fires in the job area can burn, learned while finding them.</summary>
        private readonly HashSet<string> _fuelNames = new HashSet<string>();

        /// <summary>
        /// Holds the fuel of the last starved fire seen and is shown in the idle note.
        /// </summary>
        private string _missingFuel = "";

        private static readonly string[] FuelPrefabs =
        {
            "Resin", "Coal", "Wood", "GreydwarfEye", "Guck", "BoneFragments", "CharredBone"
        };

        /// <summary>Shared names of the fuel prefabs, looked up once.</summary>
        private static HashSet<string> _fuelSharedNames;
        /// <summary>
        /// Counts fuel units added, not fires.
        /// </summary>
        private int _refueledThisRound;
        private int _refueledLastRound;

        internal override WorkerRole Role => WorkerRoles.Refueler;

        protected override string IdleStatus() =>
            _refueledLastRound > 0
                ? Text.Of("$dw_status_idle_refuelled", _refueledLastRound)
                : "$dw_status_idle";

        protected override void OnRoundEnded(bool finished)
        {
            _fire = null;
            _refueledLastRound = _refueledThisRound;
        }

        /// <summary>
        /// Goes by the fixed prefab list, not by what the fires in the job area burn.
        /// </summary>
        internal override bool WantsItem(string sharedName) =>
            FuelSharedNames().Contains(sharedName);

        private static HashSet<string> FuelSharedNames()
        {
            if (_fuelSharedNames != null) return _fuelSharedNames;

            HashSet<string> names = new HashSet<string>();
            foreach (string prefab in FuelPrefabs)
            {
                GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab.Trim()) : null;
                ItemDrop item = p != null ? p.GetComponent<ItemDrop>() : null;
                if (item != null) names.Add(item.m_itemData.m_shared.m_name);
            }

            // Cached only once there is something to cache: looked up too early,
            // while the item database is still loading, it names nothing.
            if (names.Count > 0) _fuelSharedNames = names;

            return names;
        }

        private static ZNetView View(Component fire)
        {
            switch (fire)
            {
                case Fireplace f: return f.m_nview;
                case CookingStation c: return c.m_nview;
                case Smelter s: return s.m_nview;
                case ShieldGenerator g: return g.m_nview;
                default: return null;
            }
        }

        private static bool IsValid(Component fire)
        {
            if (fire == null) return false;
            ZNetView nview = View(fire);
            return nview != null && nview.IsValid();
        }

        private static float Fuel(Component fire)
        {
            // A shield generator with no stored fuel value reads as its default fuel; the others
            // read as 0. Callers pass only fires that passed IsValid, so View is not null here.
            float fallback = fire is ShieldGenerator s ? s.m_defaultFuel : 0f;
            return View(fire).GetZDO().GetFloat(ZDOVars.s_fuel, fallback);
        }

        private static float MaxFuel(Component fire)
        {
            switch (fire)
            {
                case Fireplace f: return f.m_maxFuel;
                case CookingStation c: return c.m_maxFuel;
                case Smelter s: return s.m_maxFuel;
                case ShieldGenerator g: return g.m_maxFuel;
                default: return 0f;
            }
        }

        /// <summary>The items this fire actually burns: one name, or a list.</summary>
        private static List<ItemDrop> FuelItems(Component fire)
        {
            List<ItemDrop> items = new List<ItemDrop>();
            switch (fire)
            {
                case Fireplace f: items.Add(f.m_fuelItem); break;
                case CookingStation c: items.Add(c.m_fuelItem); break;
                case Smelter s: items.Add(s.m_fuelItem); break;
                case ShieldGenerator g: items.AddRange(g.m_fuelItems); break;
            }
            items.RemoveAll(item => item == null);
            return items;
        }

        /// <summary>
        /// The first allowed fuel of this fire that there is a supply of, or else
        /// the first allowed one.
        /// </summary>
        private ItemDrop FuelItem(Component fire)
        {
            ItemDrop first = null;

            foreach (ItemDrop item in FuelItems(fire))
            {
                // The fuel chosen can change between calls as supplies change, which is why Plan
                // stores it in _fuelShared.
                if (!IsAllowedFuel(item)) continue;

                if (SupplyAt(fire, item.m_itemData.m_shared.m_name) > 0) return item;

                if (first == null) first = item;
            }

            return first;
        }

        /// <summary>
        /// Only the fuels on the list are handled, asked of the prefab name.
        /// </summary>
        private static bool IsAllowedFuel(ItemDrop item) =>
            System.Array.IndexOf(FuelPrefabs, item.gameObject.name.Trim()) >= 0;

        private static string PrefabOf(Component fire) => Utils.GetPrefabName(View(fire).gameObject);

        private string FuelShared(Component fire) => FuelItem(fire).m_itemData.m_shared.m_name;

        private bool IsFuel(ItemDrop.ItemData item) => item != null && _fuelNames.Contains(item.m_shared.m_name);

        /// <summary>
        /// Only when burning below the threshold, and only up to full rather
        /// than to it - otherwise every stoke after the first would be a
        /// top-up.
        /// </summary>
        private static int Room(Component fire)
        {
            float current = Fuel(fire);
            float max = MaxFuel(fire);
            float threshold = max * WorkerConfig.RefuelBelow.Value;
            if (current > threshold) return 0;
            // With max 10 and RefuelBelow 0.5, a fire at 4.3 gets floor(5.7) = 5 and a fire at 6
            // gets 0. Flooring never adds past max.
            return Mathf.FloorToInt(max - current);
        }

        private static bool IsRefillable(Component fire)
        {
            // A piece with no fuel to burn cannot be refilled, whatever its stats say.
            if (!IsValid(fire) || FuelItems(fire).Count == 0) return false;

            switch (fire)
            {
                case Fireplace f:
                    // A fireplace whose stored state is anything other than 1 (1 when unset) is
                    // skipped.
                    return !f.m_infiniteFuel
                        && f.m_canRefill
                        && f.m_secPerFuel > 0f
                        && f.m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) == 1;
                case CookingStation c: return c.m_useFuel && c.m_maxFuel > 0;
                // Only smelters that hold fuel alone count; any with ore capacity or conversions
                // are left out.
                case Smelter s: return s.m_maxFuel > 0 && s.m_maxOre == 0 && s.m_conversion.Count == 0;
                case ShieldGenerator g: return g.m_maxFuel > 0;
                default: return false;
            }
        }

        /// <summary>
        /// Refillable, player-built fires in the job area that burn an allowed fuel.
        /// </summary>
        private List<Component> FindFires()
        {
            List<Component> result = new List<Component>();

            // Rebuilt on every scan, so IsFuel and CarryingFuel only know the fuels of fires found
            // on the latest scan.
            _fuelNames.Clear();

            List<Component> all = new List<Component>();
            AddLive(all, Scene.Fireplaces.All);
            AddLive(all, Scene.CookingStations.All);
            AddLive(all, Scene.Smelters.All);
            AddLive(all, ShieldGenerator.m_instances);

            foreach (Component fire in all)
            {
                if (!IsRefillable(fire) || !InJobArea(fire.transform.position)) continue;
                // Null when none of its fuels is on the allowed list.
                if (FuelItem(fire) == null) continue;

                // Only a fire a player has built counts.
                Piece piece = fire.GetComponentInParent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer()) continue;

                result.Add(fire);

                foreach (ItemDrop item in FuelItems(fire))
                    if (IsAllowedFuel(item)) _fuelNames.Add(item.m_itemData.m_shared.m_name);
            }

            return result;
        }

        private static void AddLive<T>(List<Component> into, List<T> fires) where T : Component
        {
            foreach (T fire in fires)
                if (SceneObjects<T>.IsLive(fire)) into.Add(fire);
        }

        /// <summary>What we and the input chests have between us.</summary>
        private int Supply(string sharedName) =>
            Logistics.Carried.CountItems(sharedName) + Logistics.AvailableTo(sharedName);

        /// <summary>Fuel lying on the ground next to this fire.</summary>
        private static int GroundAt(Component fire, string sharedName)
        {
            return GroundItems.CountNear(View(fire).gameObject, sharedName);
        }

        private int SupplyAt(Component fire, string sharedName) =>
            Supply(sharedName) + GroundAt(fire, sharedName);

        /// <summary>Whether any fuel is being carried.</summary>
        private bool CarryingFuel()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
                if (IsFuel(item)) return true;

            return false;
        }

        protected override bool BeginRound()
        {
            _served.Clear();
            _unreachable.Clear();
            _starved = false;
            _missingFuel = "";
            _refueledThisRound = 0;
            _fire = null;

            // Only start if there is something to do and something to do it with.
            List<Component> fires = FindFires();
            bool work = false;
            // Stops at the first fire that can be served. _missingFuel then names the last starved
            // fire seen before it, and is used only when no fire can be served.
            foreach (Component fire in fires)
            {
                if (Room(fire) <= 0) continue;
                if (SupplyAt(fire, FuelShared(fire)) > 0) { work = true; break; }
                _starved = true;
                _missingFuel = FuelName(fire);
            }

            if (!work)
            {
                _refueledLastRound = 0;
                IdleNote = _starved ? Text.Of("$dw_status_waiting_for", _missingFuel) : null;
                return false;
            }

            Equipment.EquipTool();
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Refueler round started");
            return true;
        }

        private string FuelName(Component fire) => FuelItem(fire).m_itemData.m_shared.m_name;

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan: return Plan();
                case Phase.Fetch: return Fetch(dt);
                case Phase.Walk: return Walk(dt);
                case Phase.Work: return Work(dt);
                case Phase.Return: return Return(dt);
                case Phase.PickUp: return PickUp(dt);
            }

            return false;
        }

        private bool Plan()
        {
            // One stoke per visit, then back through this to the next fire or home.
            List<Component> fires = FindFires();

            // The nearest one that needs fuel and has a supply of it.
            Component target = null;
            float best = float.MaxValue;
            foreach (Component fire in fires)
            {
                if (_served.Contains(fire)) continue;
                if (_unreachable.Contains(fire)) continue;
                if (Room(fire) <= 0) continue;

                // A starved fire is skipped but remembered, so the idle note can say which fuel is
                // lacking.
                if (SupplyAt(fire, FuelShared(fire)) <= 0)
                {
                    _starved = true;
                    _missingFuel = FuelName(fire);
                    continue;
                }

                float d = Vector3.Distance(fire.transform.position, transform.position);
                if (d < best) { best = d; target = fire; }
            }

            // Nothing left to serve and carrying something: go home with what is
            // left rather than standing holding it.
            if (target == null)
            {
                if (CarryingFuel()) return StartReturn();

                // The waiting note is set only when the round added nothing.
                if (_refueledThisRound == 0 && _starved)
                    IdleNote = Text.Of("$dw_status_waiting_for", _missingFuel);
                EndRound(finished: true);
                return false;
            }

            _fire = target;
            _fuelShared = FuelShared(target);

            // What every unserved fire burning the same fuel still wants, so one
            // fetch covers them all.
            int needed = 0;
            // Room of every unserved, reachable fire burning the same fuel, so one fetch covers
            // them all. Two fires with room 5 and 7 need 12.
            foreach (Component fire in fires)
            {
                if (_served.Contains(fire)) continue;
                if (_unreachable.Contains(fire)) continue;
                if (FuelShared(fire) != _fuelShared) continue;
                needed += System.Math.Max(0, Room(fire));
            }

            // Fuel already lying next to this fire need not be fetched.
            int grounded = GroundAt(target, _fuelShared);
            // Supply already includes what is carried, so that is taken off again. With needed 12,
            // 3 on the ground, 2 carried and 5 in chests: min(9, 7) - 2 = 5 fetched. Zero or below
            // means no fetch.
            int shortfall = System.Math.Min(needed - grounded, Supply(_fuelShared))
                - Logistics.Carried.CountItems(_fuelShared);

            // Bounded by what is at hand now, carried plus on the ground; Fetch recomputes it once
            // the fetch is done.
            _toAdd = System.Math.Min(Room(target), Usable());

            if (shortfall > 0)
            {
                // The request is matched to the fuel this fire takes.
                string wanted = _fuelShared;
                bool WantsThis(ItemDrop.ItemData item) => item.m_shared.m_name == wanted;

                // If the fetch cannot start, the walk still goes ahead with whatever is carried or
                // lying next to the fire.
                if (Logistics.BeginFetchAny(WantsThis, shortfall))
                { _phase = Phase.Fetch; SetStatus("$dw_status_fetching_fuel"); return true; }

                DvergrWorkersPlugin.Log.LogInfo("Refueler fetch failed: " + Text.Show(Logistics.Reason));
            }

            return BeginWalk();
        }

        private int Usable() =>
            Logistics.Carried.CountItems(_fuelShared) + GroundAt(_fire, _fuelShared);

        private bool Fetch(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed:
                    DvergrWorkersPlugin.Log.LogInfo("Refueler fetch failed: " + Text.Show(Logistics.Reason));
                    break;
            }

            // Recomputed with the new carried count; a fire that has gone gets 0.
            _toAdd = IsValid(_fire) ? System.Math.Min(Room(_fire), Usable()) : 0;
            return BeginWalk();
        }

        private bool BeginWalk()
        {
            // A fire with nothing to add is parked in _unreachable too. Otherwise Plan, still
            // seeing room and chest supply, would pick it again on every pass.
            if (!IsValid(_fire) || _toAdd <= 0)
            {
                if (_fire != null) _unreachable.Add(_fire);
                _phase = Phase.Plan;
                return true;
            }

            // Captured in a local, since the callback is stored and called later.
            Component fire = _fire;

            bool spot = Navigator.Begin(PrefabOf(fire), from =>
                Movement.WorkerNavigator.ClosestPointOnColliders(View(fire).gameObject, from));

            if (!spot)
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to " + PrefabOf(fire) + ", skipping");
                _unreachable.Add(fire);
                _phase = Phase.Plan;
                return true;
            }

            _phase = Phase.Walk;
            SetStatus(Text.Of("$dw_status_walking_to_the", DvergrWorkers.Core.Text.NameOf(View(fire).gameObject)));
            return true;
        }

        private bool Walk(float dt)
        {
            if (!IsValid(_fire)) { _phase = Phase.Plan; return true; }

            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    View(_fire).ClaimOwnership();

                    // Take what is sitting next to the fire before putting anything in it.
                    _phase = Phase.PickUp;
                    _pickUpTries = 0;
                    _pickedUp = 0;
                    // The first pickup comes after 0.2 s, later ones every PickUpInterval.
                    _timer = 0.2f;
                    SetStatus(Text.Of("$dw_status_refuelling", DvergrWorkers.Core.Text.NameOf(View(_fire).gameObject)));
                    break;

                case NavResult.Failed:
                    _unreachable.Add(_fire);
                    _phase = Phase.Plan;
                    break;
            }

            return true;
        }

        /// <summary>
        /// Picks up fuel lying next to the fire, as much as will go in, then
        /// moves on to adding it.
        /// </summary>
        private bool PickUp(float dt)
        {
            if (!IsValid(_fire)) { _phase = Phase.Plan; return true; }

            Ai.StopMoving();

            _timer -= dt;
            if (_timer > 0f) return true;

            _timer = PickUpInterval;
            // _toAdd already counts the ground fuel next to this fire, so pickup never takes more
            // than will be added.
            int wanted = _toAdd - _pickedUp;
            ItemDrop drop = wanted > 0 ? GroundItems.FirstNear(View(_fire).gameObject, _fuelShared) : null;

            // The try counter only advances when a drop was found, because the short-circuit skips
            // it when drop is null.
            if (drop == null || ++_pickUpTries > MaxPickUpTries)
            {
                _phase = Phase.Work;
                // Adding starts 0.1 s after pickup ends.
                _timer = 0.1f;
                return true;
            }

            int taken = GroundItems.Take(Humanoid, drop, wanted);
            if (taken > 0)
            {
                _pickedUp += taken;
                _pickUpTries = 0;
                Animation.PlayPickup();
            }

            return true;
        }

        private bool Work(float dt)
        {
            if (!IsValid(_fire)) { _phase = Phase.Plan; return true; }

            Ai.StopMoving();

            Vector3 toFire = _fire.transform.position - transform.position;
            toFire.y = 0f;

            if (toFire.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(toFire.normalized, 0f);
                Ai.LookTowards(toFire);
            }

            _timer -= dt;
            if (_timer > 0f) return true;

            _timer = AddInterval;
            ItemDrop.ItemData fuel = null;

            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
                if (item.m_shared.m_name == _fuelShared) { fuel = item; break; }

            // Rounding up treats a nearly full fire as full: 9.2 of 10 rounds to 10 and stops.
            if (fuel == null || _toAdd <= 0 || Mathf.CeilToInt(Fuel(_fire)) >= MaxFuel(_fire))
            {
                // Recorded as done, so Plan does not walk back to it.
                _served.Add(_fire);
                _phase = Phase.Plan;
                return true;
            }

            // One unit every AddInterval, so 5 units take about 1.75 s.
            Logistics.Carried.RemoveItem(fuel, 1);
            View(_fire).InvokeRPC("RPC_AddFuel");
            _toAdd--;
            _refueledThisRound++;
            return true;
        }

        /// <summary>
        /// If no deposit can start, the round ends with the fuel still carried.
        /// </summary>
        private bool StartReturn()
        {
            // What is left goes back to an input chest.
            if (!Logistics.BeginDeposit(IsFuel, ChestKind.Input))
            { EndRound(finished: true); return false; }

            _phase = Phase.Return;
            SetStatus("$dw_status_returning_fuel");
            return true;
        }

        private bool Return(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;

                case LogisticsResult.Failed:
                    EndRound(finished: true);
                    return false;

                // Deposits repeat only while each moves something, so a deposit that moves nothing
                // ends the round even with fuel still carried.
                default:
                    // Go again while something moved and fuel is still carried.
                    if (Logistics.Transferred > 0 && CarryingFuel()) return StartReturn();
                    EndRound(finished: true);
                    return false;
            }
        }
    }
}
