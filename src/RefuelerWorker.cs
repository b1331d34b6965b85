/*
 * Drives one worker through refuelling rounds as a small state machine. BeginRound checks that
 * some fire in range has room and a fuel source, then RunTask sends each tick to Plan, Fetch,
 * Walk, Work or Return by the current phase. Plan rescans the fires, picks the nearest one still
 * open and fetches enough of its fuel for every hungry fire sharing that fuel. Walk and Work then
 * feed that fire one item at a time. The served and unreachable sets and the fuel-name set rebuilt
 * by each scan are shared across phases and reset at round start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Keeps lit, player-built fires in the job area topped up with fuel.
    ///
    /// Fuel is fetched from chests by item name, fires are served nearest first, and spare fuel is
    /// returned to an input chest at the end of the round.
    /// </summary>
    public class RefuelerWorker : WorkerBrain
    {
        /// <summary>
        /// Plan is the hub: every other phase hands control back to it once its fire is done,
        /// skipped or gone, and only Plan and Return end a round.
        /// </summary>
        private enum Phase
        {
            Plan,
            Fetch,
            Walk,
            Work,
            Return
        }

        /// <summary>
        /// Seconds between two items dropped into a fire; after the 0.2 s wait set on arrival, four
        /// items land at about 0.2, 0.55, 0.9 and 1.25 s.
        /// </summary>
        private const float AddInterval = 0.35f;

        /// <summary>
        /// Matched against the trimmed name of each fire's fuel item GameObject; fires burning
        /// anything else are ignored.
        /// </summary>
        private static readonly string[] FuelPrefabs = { "Resin", "Coal", "Wood", "GreydwarfEye", "Guck" };

        internal override WorkerRole Role => WorkerRoles.Refueler;

        private Phase _phase;
        private Fireplace _fire;
        /// <summary>
        /// Shared item name of the fuel for the fire in hand, so only that item is counted, fetched
        /// and burned.
        /// </summary>
        private string _fuelShared;
        /// <summary>
        /// Items still to put into the current fire, capped by both its room and the amount
        /// carried, and counted down once per item added.
        /// </summary>
        private int _toAdd;
        private float _timer;
        /// <summary>
        /// This flag and _missingFuel record a fire seen with room but no fuel anywhere, so the
        /// idle note can name that fuel.
        /// </summary>
        private bool _starved;
        private string _missingFuel = "";
        private int _refueledThisRound;
        private int _refueledLastRound;
        /// <summary>
        /// Fires in either set are skipped by Plan for the rest of the round; both are cleared only
        /// in BeginRound.
        /// </summary>
        private readonly HashSet<Fireplace> _served = new HashSet<Fireplace>();
        private readonly HashSet<Fireplace> _unreachable = new HashSet<Fireplace>();
        /// <summary>
        /// Shared names of the fuels used by the fires the latest FindFires scan kept; IsFuel, and
        /// so CarryingFuel and the deposit filter, depend on a scan having run first.
        /// </summary>
        private readonly HashSet<string> _fuelNames = new HashSet<string>();

        protected override string IdleStatus() =>
            _refueledLastRound > 0
                ? "Idle (refuelled " + _refueledLastRound + " fires last round)"
                : "Idle";

        protected override void OnRoundEnded(bool finished)
        {
            _fire = null;
            _refueledLastRound = _refueledThisRound;
        }

        /// <summary>
        /// Compares shared item names, not prefab names, by resolving each fuel prefab through
        /// ObjectDB; prefabs ObjectDB cannot find are skipped, and false comes back when none
        /// match.
        /// </summary>
        internal override bool WantsItem(string sharedName)
        {
            foreach (string fuel in FuelPrefabs)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(fuel.Trim());
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_name == sharedName)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsValid(Fireplace fire) =>
            fire != null && fire.m_nview != null && fire.m_nview.IsValid();

        private static float Fuel(Fireplace fire) =>
            fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

        private static string PrefabOf(Fireplace fire) =>
            Utils.GetPrefabName(fire.m_nview.gameObject);

        private static string FuelShared(Fireplace fire) => fire.m_fuelItem.m_itemData.m_shared.m_name;

        private bool IsFuel(ItemDrop.ItemData item) => item != null && _fuelNames.Contains(item.m_shared.m_name);

        /// <summary>
        /// Returns the whole fuel units a fire can take, or 0 while it sits above the threshold.
        /// Example: max 10 and RefuelBelow 0.6 give a threshold of 6, so fuel 5.3 yields floor(4.7)
        /// = 4 and fuel 7 yields 0.
        /// </summary>
        private static int Room(Fireplace fire)
        {
            float fuel = Fuel(fire);
            float threshold = fire.m_maxFuel * WorkerConfig.RefuelBelow.Value;
            return fuel > threshold ? 0 : Mathf.FloorToInt(fire.m_maxFuel - fuel);
        }

        /// <summary>Lit, player-built fires in the job area that burn one of the known fuels.</summary>
        private List<Fireplace> FindFires()
        {
            var accepted = new HashSet<string>(FuelPrefabs);
            var result = new List<Fireplace>();
            // Rebuilt on every scan, so it holds only the fuels of fires currently found.
            _fuelNames.Clear();

            foreach (Fireplace fire in UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None))
            {
                // Drops fires that never take fuel: infinite ones, ones that cannot be refilled,
                // ones with no fuel item, and ones that burn no fuel over time.
                if (!IsValid(fire) || fire.m_infiniteFuel || !fire.m_canRefill ||
                    fire.m_fuelItem == null || fire.m_secPerFuel <= 0f)
                {
                    continue;
                }
                if (!InJobArea(fire.transform.position) ||
                    !accepted.Contains(fire.m_fuelItem.gameObject.name.Trim()))
                {
                    continue;
                }

                // Searching parents finds the Piece even when the Fireplace sits on a child
                // object; pieces not placed by a player are skipped.
                Piece piece = fire.GetComponentInParent<Piece>();
                if (piece == null || !piece.IsPlacedByPlayer())
                {
                    continue;
                }
                // Only fires whose stored state reads 1 pass, and a ZDO with no state also reads 1
                // through the default.
                if (fire.m_nview.GetZDO().GetInt(ZDOVars.s_state, 1) != 1)
                {
                    continue;
                }

                result.Add(fire);
                _fuelNames.Add(FuelShared(fire));
            }
            return result;
        }

        /// <summary>
        /// Counts one fuel from both sources the worker can use: what it carries plus what
        /// Logistics reports as available to it.
        /// </summary>
        private int Supply(string sharedName) =>
            Logistics.Carried.CountItems(sharedName) + Logistics.AvailableTo(sharedName);

        private bool CarryingFuel()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (IsFuel(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resets all per-round state and then only peeks, stopping at the first fire with room and
        /// supply. If no fire qualifies, the round is declined with false, and the idle note names
        /// the missing fuel when some fire lacked one.
        /// </summary>
        protected override bool BeginRound()
        {
            _served.Clear();
            _unreachable.Clear();
            _starved = false;
            _missingFuel = "";
            _refueledThisRound = 0;
            _fire = null;

            List<Fireplace> fires = FindFires();

            bool anyHungry = false;
            foreach (Fireplace fire in fires)
            {
                if (Room(fire) <= 0)
                {
                    continue;
                }
                if (Supply(FuelShared(fire)) > 0)
                {
                    anyHungry = true;
                    break;
                }
                // When several fires lack fuel, the last one scanned decides which fuel the note
                // names.
                _starved = true;
                _missingFuel = FuelName(fire);
            }

            if (!anyHungry)
            {
                // Zeroing the last-round count makes IdleStatus show plain Idle after a declined
                // round.
                _refueledLastRound = 0;
                IdleNote = _starved ? "Waiting for " + _missingFuel + " in a chest" : null;
                return false;
            }

            Equipment.EquipTool();
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Refueler round started");
            return true;
        }

        private static string FuelName(Fireplace fire) => fire.m_fuelItem.gameObject.name.ToLowerInvariant();

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan:   return Plan();
                case Phase.Fetch:  return Fetch(dt);
                case Phase.Walk:   return Walk(dt);
                case Phase.Work:   return Work(dt);
                case Phase.Return: return Return(dt);
                default:           return false;
            }
        }

        /// <summary>
        /// Rescans on every call, so fires that went out, were removed or left the area drop out. A
        /// fire with no supply marks the worker starved but is not put in _unreachable, so the next
        /// Plan considers it again.
        /// </summary>
        private bool Plan()
        {
            List<Fireplace> fires = FindFires();

            Fireplace best = null;
            float bestDist = float.MaxValue;
            foreach (Fireplace fire in fires)
            {
                if (_served.Contains(fire) || _unreachable.Contains(fire) || Room(fire) <= 0)
                {
                    continue;
                }
                if (Supply(FuelShared(fire)) <= 0)
                {
                    _starved = true;
                    _missingFuel = FuelName(fire);
                    continue;
                }
                float dist = Vector3.Distance(fire.transform.position, transform.position);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = fire;
                }
            }

            // With nothing left to serve, carried fuel goes back to a chest before the round ends;
            // the waiting note is set only when nothing was refuelled this round.
            if (best == null)
            {
                if (CarryingFuel())
                {
                    return StartReturn();
                }
                if (_refueledThisRound == 0 && _starved)
                {
                    IdleNote = "Waiting for " + _missingFuel + " in a chest";
                }
                EndRound(true);
                return false;
            }

            _fire = best;
            _fuelShared = FuelShared(best);

            // Carry enough for this fire and any other hungry fire of the same fuel, so a pile of
            // furnaces takes one trip rather than one each.
            int wanted = 0;
            foreach (Fireplace fire in fires)
            {
                if (_served.Contains(fire) || _unreachable.Contains(fire) || FuelShared(fire) != _fuelShared)
                {
                    continue;
                }
                wanted += Math.Max(0, Room(fire));
            }

            // Example: two furnaces with room 4 each give wanted 8; carrying 2 with 18 more in
            // chests gives supply 20, so need = min(8, 20) - 2 = 6 items fetched.
            int need = Math.Min(wanted, Supply(_fuelShared)) - Logistics.Carried.CountItems(_fuelShared);
            // Set from the current carry in case no fetch happens; Fetch recomputes it from what
            // actually arrives.
            _toAdd = Math.Min(Room(best), Logistics.Carried.CountItems(_fuelShared));

            // If no fetch can start, the worker still walks with what it carries, and BeginWalk
            // skips the fire when that is nothing.
            if (need > 0)
            {
                // Copied to a local so the lambda captures this name rather than reading the field
                // later.
                string shared = _fuelShared;
                if (Logistics.BeginFetchAny(item => item.m_shared.m_name == shared, need))
                {
                    _phase = Phase.Fetch;
                    SetStatus("Fetching fuel from a chest");
                    return true;
                }
                DvergrWorkersPlugin.Log.LogInfo("Refueler fetch failed: " + Logistics.Reason);
            }

            return BeginWalk();
        }

        private bool Fetch(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving:
                    return true;
                case LogisticsResult.Failed:
                    DvergrWorkersPlugin.Log.LogInfo("Refueler fetch failed: " + Logistics.Reason);
                    break;
            }

            // Every result other than Moving, failure included, ends the fetch, and the fire may
            // have gone out or vanished meanwhile, so its room is checked again.
            _toAdd = IsValid(_fire) ? Math.Min(Room(_fire), Logistics.Carried.CountItems(_fuelShared)) : 0;
            return BeginWalk();
        }

        private bool BeginWalk()
        {
            // A fire with nothing to add also goes into _unreachable, so Plan moves on to another
            // fire instead of choosing this one again.
            if (!IsValid(_fire) || _toAdd <= 0)
            {
                if (_fire != null)
                {
                    _unreachable.Add(_fire);
                }
                _phase = Phase.Plan;
                return true;
            }

            Fireplace fire = _fire;
            // Aims at the collider point closest to the worker's position; if no path can start,
            // the fire is skipped for the rest of the round.
            if (!Navigator.Begin(
                    PrefabOf(fire),
                    from => WorkerNavigator.ClosestPointOnColliders(fire.m_nview.gameObject, from),
                    rememberFailure: true))
            {
                DvergrWorkersPlugin.Log.LogInfo($"No reachable spot next to {PrefabOf(fire)}, skipping");
                _unreachable.Add(fire);
                _phase = Phase.Plan;
                return true;
            }

            _phase = Phase.Walk;
            SetStatus("Walking to a " + PrefabOf(fire).Replace('_', ' '));
            return true;
        }

        private bool Walk(float dt)
        {
            if (!IsValid(_fire))
            {
                _phase = Phase.Plan;
                return true;
            }

            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    // Takes network ownership of the fire on arrival, before the Work phase sends
                    // any add-fuel RPC; the 0.2 s timer is the pause before the first item.
                    _fire.m_nview.ClaimOwnership();
                    _phase = Phase.Work;
                    _timer = 0.2f;
                    SetStatus("Refuelling a " + PrefabOf(_fire).Replace('_', ' '));
                    break;
                case NavResult.Failed:
                    _unreachable.Add(_fire);
                    _phase = Phase.Plan;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Each tick holds the worker still and turned to the fire; every AddInterval it removes
        /// one matching carried item, sends one RPC_AddFuel and counts down _toAdd.
        /// </summary>
        private bool Work(float dt)
        {
            if (!IsValid(_fire))
            {
                _phase = Phase.Plan;
                return true;
            }

            Ai.StopMoving();
            Vector3 toFire = _fire.transform.position - transform.position;
            toFire.y = 0f;
            // Facing is skipped when the worker stands almost at the fire's centre, where the
            // flattened direction is close to zero.
            if (toFire.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(toFire.normalized);
                Ai.LookTowards(toFire);
            }

            _timer -= dt;
            if (_timer > 0f)
            {
                return true;
            }
            _timer = AddInterval;

            ItemDrop.ItemData item = null;
            foreach (ItemDrop.ItemData candidate in Logistics.Carried.GetAllItems())
            {
                if (candidate.m_shared.m_name == _fuelShared)
                {
                    item = candidate;
                    break;
                }
            }

            // The fire counts as served once the matching fuel runs out, _toAdd reaches 0, or its
            // rounded-up fuel reaches the maximum; Plan then chooses again.
            if (item == null || _toAdd <= 0 || Mathf.CeilToInt(Fuel(_fire)) >= _fire.m_maxFuel)
            {
                _served.Add(_fire);
                _phase = Phase.Plan;
                return true;
            }

            Logistics.Carried.RemoveItem(item, 1);
            _fire.m_nview.InvokeRPC("RPC_AddFuel", Array.Empty<object>());
            _toAdd--;
            _refueledThisRound++;
            return true;
        }

        /// <summary>
        /// Deposits every item IsFuel accepts into an input chest; if no deposit can start, the
        /// round ends with the fuel still carried.
        /// </summary>
        private bool StartReturn()
        {
            if (!Logistics.BeginDeposit(IsFuel, ChestKind.Input))
            {
                EndRound(true);
                return false;
            }
            _phase = Phase.Return;
            SetStatus("Returning spare fuel to a chest");
            return true;
        }

        private bool Return(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving:
                    return true;
                case LogisticsResult.Failed:
                    EndRound(true);
                    return false;
                default:
                    // A trip that moved something while fuel remains starts another deposit; a
                    // trip that moved nothing ends the round instead of retrying.
                    if (Logistics.Transferred > 0 && CarryingFuel())
                    {
                        return StartReturn();
                    }
                    EndRound(true);
                    return false;
            }
        }
    }
}
