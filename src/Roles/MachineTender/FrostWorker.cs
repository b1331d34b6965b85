/*
 * Tends frost kilns as machines, then runs a foundry pass after them. For each foundry in the job
 * area that has work, it fetches fuel and then one cast from the chests, walks there, removes a
 * finished item, picks up nearby products, and feeds fuel and casts one at a time. A shared
 * catalogue built from the first foundry's conversion list decides which names count as gear, cast
 * and fuel. When a cast goes in, its prefab and crafter are written to the foundry's stored data,
 * and collection uses that record to put the crafter on the matching product. A foundry is marked
 * visited once nothing more can be fed, and Gather returns false when no foundry with work is
 * left.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Movement;
using UnityEngine;

namespace DvergrWorkers.Roles.MachineTender
{
    /// <summary>
    /// Tends the Frost Foundry: takes the finished gear out, fetches fuel and casts out of the chests while
    /// there is work waiting, and names the crafter on what it forges.
    /// </summary>
    /// <remarks>
    /// The status read-outs say how far the round has got: fetching from the chest (the fuel, then the casts),
    /// walking to the foundry, then tending it.
    /// </remarks>
    public class FrostWorker : MachineTenderWorker
    {
        /// <summary>
        /// Stages of one foundry visit, run in this order. Empty, Collect and Feed share one timer.
        /// </summary>
        private enum FoundryStage
        {
            Fetch,
            Walk,
            Empty,
            Collect,
            Feed,
        }

        #region recipe catalogue

        /// <summary>
        /// Static, so every FrostWorker shares it. It is filled once, from the first valid foundry
        /// FindFoundries meets.
        /// </summary>
        private static class Catalogue
        {
            /// <summary>
            /// Shared names of products, used to recognise output to collect.
            /// </summary>
            public static readonly HashSet<string> Gear = new();

            /// <summary>Shared item name of a cast to its prefab name, from the foundry's m_conversion list.</summary>
            public static readonly Dictionary<string, string> CastPrefabs = new();

            /// <summary>Prefab name of a cast to its product's.</summary>
            public static readonly Dictionary<string, string> GearOf = new();

            /// <summary>
            /// Empty until a foundry with a fuel item is loaded. While empty, nothing counts as
            /// fuel.
            /// </summary>
            public static string Fuel = "";

            public static void Load(CookingStation foundry)
            {
                // Once any cast is recorded, later calls return at once, so other foundries never
                // add to the catalogue.
                if (CastPrefabs.Count > 0)
                {
                    return;
                }

                foreach (var conversion in foundry.m_conversion)
                {
                    // Conversions missing either end are left out of all three maps.
                    if (conversion.m_from == null || conversion.m_to == null)
                    {
                        continue;
                    }

                    Gear.Add(conversion.m_to.m_itemData.m_shared.m_name);
                    CastPrefabs[conversion.m_from.m_itemData.m_shared.m_name] =
                        conversion.m_from.gameObject.name;
                    GearOf[conversion.m_from.gameObject.name] = conversion.m_to.gameObject.name;
                }

                if (foundry.m_fuelItem != null)
                {
                    Fuel = foundry.m_fuelItem.m_itemData.m_shared.m_name;
                }
            }
        }

        #endregion

        private const string FoundryPrefab = "piece_FrostFoundry";

        private const float EmptyWait = 0.8f;
        private const float CollectInterval = 0.3f;
        private const float FeedInterval = 0.35f;
        /// <summary>
        /// Pickup attempts allowed before collection gives way to feeding. A successful pickup
        /// resets the count.
        /// </summary>
        private const int MaxCollectTries = 12;
        /// <summary>
        /// World-unit radius around the foundry's output point in which loose gear is collected.
        /// </summary>
        private const float OutputRadius = 5f;

        // Keys the foundry's zdo keeps, naming the cast being worked and its crafter.
        private const string CastKey = "DW_Cast";
        private const string CrafterIdKey = "DW_CastCrafterId";
        private const string CrafterNameKey = "DW_CastCrafterName";

        /// <summary>
        /// Foundries finished in this pass, cleared by BeginGather.
        /// </summary>
        private readonly HashSet<CookingStation> _visited = new();
        private readonly HashSet<CookingStation> _unreachableFoundries = new();
        private CookingStation _foundry;
        private FoundryStage _stage;
        /// <summary>
        /// Fetch step: 0 is fuel, 1 is a cast, and 2 means both are done and the walk begins.
        /// </summary>
        private int _fetchStep;
        /// <summary>
        /// True while a logistics fetch started by Fetch is still running.
        /// </summary>
        private bool _fetching;
        private float _timer;
        private int _collectTries;

        internal override WorkerRole Role => WorkerRoles.Frost;

        protected override string AllowedMachines => "piece_FrostKiln";

        protected override string NoMachinesNote => "$dw_status_no_frost_kiln";

        /// <summary>
        /// The foundry pass runs after the machine work rather than before it.
        /// </summary>
        protected override bool GatherAfterMachines => true;

        /// <summary>
        /// Fuel and casts are wanted too, so they are kept in addition to what the base wants.
        /// </summary>
        internal override bool WantsItem(string sharedName) =>
            base.WantsItem(sharedName) || IsFuelName(sharedName) || IsCastName(sharedName);

        protected override bool IsGatheredProduct(ItemDrop.ItemData item) =>
            Catalogue.Gear.Contains(item.m_shared.m_name);

        /// <summary>
        /// Casts are surplus, while the gear is reported as the gathered product.
        /// </summary>
        protected override bool IsSurplus(ItemDrop.ItemData item) => IsCastName(item.m_shared.m_name);

        protected override void OnRoundEnded(bool finished)
        {
            base.OnRoundEnded(finished);
            _foundry = null;
        }

        private static bool IsFuelName(string sharedName) =>
            Catalogue.Fuel.Length > 0 && sharedName == Catalogue.Fuel;

        private static bool IsCastName(string sharedName) => Catalogue.CastPrefabs.ContainsKey(sharedName);

        private static bool IsFuel(ItemDrop.ItemData item) => IsFuelName(item.m_shared.m_name);

        private static bool IsCast(ItemDrop.ItemData item) => IsCastName(item.m_shared.m_name);

        private static bool IsValid(CookingStation foundry) =>
            foundry != null && foundry.m_nview != null && foundry.m_nview.IsValid();

        /// <summary>
        /// Loads the shared catalogue as a side effect, so name tests such as IsCastName stay false
        /// until a foundry has been found here.
        /// </summary>
        private List<CookingStation> FindFoundries()
        {
            var found = new List<CookingStation>();
            foreach (var foundry in Scene.CookingStations.All)
            {
                if (!SceneObjects<CookingStation>.IsLive(foundry) || !IsValid(foundry))
                {
                    continue;
                }

                if (Utils.GetPrefabName(foundry.m_nview.gameObject) != FoundryPrefab ||
                    !InJobArea(foundry.transform.position))
                {
                    continue;
                }

                Catalogue.Load(foundry);
                found.Add(foundry);
            }

            return found;
        }

        private static int FuelRoom(CookingStation foundry)
        {
            // Whole units of fuel that still fit. For example, a maximum of 10 with 7.5 loaded
            // gives floor(2.5) = 2. It is 0 when the foundry uses no fuel.
            return foundry.m_useFuel ? Mathf.FloorToInt(foundry.m_maxFuel - foundry.GetFuel()) : 0;
        }

        /// <summary>True when a cast can go in now: a free slot, or a finished gear to take out first.</summary>
        private static bool WillHaveFreeSlot(CookingStation foundry)
        {
            return foundry.GetFreeSlot() != -1 || foundry.HaveDoneItem();
        }

        private static IEnumerable<ItemDrop> GearNear(CookingStation foundry)
        {
            // Falls back to the foundry's own position when it has no spawn point.
            var point = foundry.m_spawnPoint != null ? foundry.m_spawnPoint.position : foundry.transform.position;
            foreach (var drop in ItemDrop.s_instances)
            {
                if (drop != null && drop.m_itemData != null &&
                    Catalogue.Gear.Contains(drop.m_itemData.m_shared.m_name) &&
                    Vector3.Distance(drop.transform.position, point) < OutputRadius)
                {
                    yield return drop;
                }
            }
        }

        /// <summary>
        /// Returns the first cast found in the carried inventory, or null.
        /// </summary>
        private ItemDrop.ItemData CarriedCast()
        {
            foreach (var item in Logistics.Carried.GetAllItems())
            {
                if (IsCast(item))
                {
                    return item;
                }
            }

            return null;
        }

        private int FuelSupply()
        {
            // Counts fuel both carried and available in storage. It is 0 while the catalogue knows
            // no fuel.
            return Catalogue.Fuel.Length == 0
                ? 0
                : Logistics.Carried.CountItems(Catalogue.Fuel) + Logistics.AvailableTo(Catalogue.Fuel);
        }

        /// <summary>
        /// Finished or loose gear always counts as work. Otherwise there must be fuel room and fuel
        /// to bring, or a slot that will be free and a cast carried or stored.
        /// </summary>
        private bool HasWork(CookingStation foundry)
        {
            if (foundry.HaveDoneItem() || GearNear(foundry).Any())
            {
                return true;
            }

            return FuelRoom(foundry) > 0 && FuelSupply() > 0
                   || WillHaveFreeSlot(foundry) &&
                   (CarriedCast() != null || Logistics.CountAvailable(IsCast) > 0);
        }

        /// <summary>
        /// Nearest foundry with work that is not yet visited or unreachable in this pass. A tie
        /// keeps the first one enumerated.
        /// </summary>
        private CookingStation NextFoundry()
        {
            CookingStation best = null;
            var bestDistance = float.MaxValue;
            foreach (var foundry in FindFoundries())
            {
                if (_visited.Contains(foundry) || _unreachableFoundries.Contains(foundry) || !HasWork(foundry))
                {
                    continue;
                }

                var distance = Vector3.Distance(foundry.transform.position, transform.position);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = foundry;
                }
            }

            return best;
        }

        protected override bool BeginGather()
        {
            _visited.Clear();
            _unreachableFoundries.Clear();
            _foundry = null;
            // Only tests that a candidate exists. Gather chooses the target again on its first
            // call.
            return NextFoundry() != null;
        }

        protected override bool Gather(float dt)
        {
            if (_foundry == null)
            {
                _foundry = NextFoundry();
                if (_foundry == null)
                {
                    return false;
                }

                // A new target always starts at the fetch stage with no fetch running.
                _stage = FoundryStage.Fetch;
                _fetchStep = 0;
                _fetching = false;
            }

            if (!IsValid(_foundry))
            {
                // An invalidated foundry is dropped without being marked, and the next call
                // chooses again.
                _foundry = null;
                return true;
            }

            if (_stage == FoundryStage.Fetch)
            {
                Fetch(dt);
                return true;
            }

            if (_stage == FoundryStage.Walk)
            {
                Walk(dt);
                return true;
            }

            // Empty, Collect and Feed act only at the foundry, so the worker stands still, faces
            // it and waits out the timer.
            Ai.StopMoving();
            Face();
            if ((_timer -= dt) > 0f)
            {
                return true;
            }

            switch (_stage)
            {
                case FoundryStage.Empty:
                    // With nothing finished there is no wait, and Collect still picks up any gear
                    // already lying nearby.
                    if (_foundry.HaveDoneItem())
                    {
                        _foundry.m_nview.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
                        _timer = EmptyWait;
                    }

                    _stage = FoundryStage.Collect;
                    _collectTries = 0;
                    break;
                case FoundryStage.Collect:
                    CollectOne();
                    break;
                case FoundryStage.Feed:
                    FeedOne();
                    break;
            }

            return true;
        }

        private void Fetch(float dt)
        {
            if (_fetching)
            {
                // Any result other than Moving moves on to the next step, so a failed fetch is
                // not retried.
                if (Logistics.Step(dt) == LogisticsResult.Moving)
                {
                    return;
                }

                _fetching = false;
                _fetchStep++;
            }

            // Each step either starts a fetch and returns, or is skipped. Once both steps are
            // past, the walk to the foundry begins.
            while (_fetchStep < 2)
            {
                if (_fetchStep == 0)
                {
                    // Fuel still needed, capped by what storage holds. For example, room 5 with 2
                    // carried and 10 stored gives min(3, 10) = 3. Carrying more than the room
                    // gives a negative value and no fetch.
                    var need = Mathf.Min(FuelRoom(_foundry) - Logistics.Carried.CountItems(Catalogue.Fuel),
                        Catalogue.Fuel.Length > 0 ? Logistics.AvailableTo(Catalogue.Fuel) : 0);
                    if (need > 0 && Logistics.BeginFetchAny(IsFuel, need))
                    {
                        _fetching = true;
                        SetStatus(Text.Of("$dw_status_fetching_from_chest", Catalogue.Fuel));
                        return;
                    }
                }
                else if (WillHaveFreeSlot(_foundry) && CarriedCast() == null && Logistics.CountAvailable(IsCast) > 0 &&
                         Logistics.BeginFetchAny(IsCast, 1))
                {
                    _fetching = true;
                    SetStatus("$dw_status_fetching_cast");
                    return;
                }

                _fetchStep++;
            }

            // Copied to a local so the destination callback keeps this foundry after _foundry is
            // cleared.
            var foundry = _foundry;
            if (!Navigator.Begin(FoundryPrefab,
                from => WorkerNavigator.ClosestPointOnColliders(foundry.m_nview.gameObject, from)))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to piece_FrostFoundry, skipping");
                _unreachableFoundries.Add(foundry);
                _foundry = null;
                return;
            }

            _stage = FoundryStage.Walk;
            SetStatus(Text.Of("$dw_status_walking_to_the", Text.NameOf(foundry.gameObject)));
        }

        private void Walk(float dt)
        {
            switch (Navigator.Step(dt))
            {
                // On arrival it takes ownership of the foundry's network object and waits 0.2 s
                // before emptying. Any other result keeps walking.
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    _foundry.m_nview.ClaimOwnership();
                    _stage = FoundryStage.Empty;
                    _timer = 0.2f;
                    SetStatus(Text.Of("$dw_status_tending", Text.NameOf(_foundry.gameObject)));
                    break;
                case NavResult.Failed:
                    _unreachableFoundries.Add(_foundry);
                    _foundry = null;
                    break;
            }
        }

        private void CollectOne()
        {
            _timer = CollectInterval;
            ItemDrop found = null;
            foreach (var drop in GearNear(_foundry))
            {
                found = drop;
                break;
            }

            // When no gear is near, or 12 pickups have failed in a row, it moves on to feeding
            // after 0.1 s.
            if (found == null || ++_collectTries > MaxCollectTries)
            {
                _stage = FoundryStage.Feed;
                _timer = 0.1f;
                return;
            }

            found.RequestOwn();
            // The crafter is written onto the drop before the pickup. The record is cleared only
            // after a pickup succeeds, so a failed pickup can be named again next time.
            var named = NameCrafter(found);
            if (Humanoid.Pickup(found.gameObject, false, false))
            {
                if (named)
                {
                    _foundry.m_nview.GetZDO().Set(CastKey, "");
                }

                // Each collected gear adds one to the handled count, just as each fuel or cast fed
                // does.
                AddHandled(1);
                _collectTries = 0;
                Animation.PlayPickup();
            }
        }

        /// <summary>Gives the gear the crafter the foundry saved with the cast.</summary>
        private bool NameCrafter(ItemDrop gear)
        {
            // Matches only when the drop's prefab is the product of the recorded cast. It still
            // returns true with an empty crafter name, so the record is cleared without naming
            // anyone.
            var zdo = _foundry.m_nview.GetZDO();
            var cast = zdo.GetString(CastKey, "");
            if (cast.Length == 0 || !Catalogue.GearOf.TryGetValue(cast, out var expected) ||
                Utils.GetPrefabName(gear.gameObject) != expected)
            {
                return false;
            }

            var crafterName = zdo.GetString(CrafterNameKey, "");
            if (crafterName.Length > 0)
            {
                gear.m_itemData.m_crafterID = zdo.GetLong(CrafterIdKey);
                gear.m_itemData.m_crafterName = crafterName;
            }

            return true;
        }

        /// <summary>
        /// Feeds one item per interval, fuel first. When neither fuel nor a cast can go in, the
        /// foundry is marked visited and the target is cleared.
        /// </summary>
        private void FeedOne()
        {
            _timer = FeedInterval;

            ItemDrop.ItemData fuel = null;
            foreach (var item in Logistics.Carried.GetAllItems())
            {
                if (IsFuel(item))
                {
                    fuel = item;
                    break;
                }
            }

            // Fuel goes in only while at least one whole unit fits. For example, with a maximum of
            // 10, a level of 9 accepts more but 9.2 does not.
            if (fuel != null && _foundry.m_useFuel && _foundry.GetFuel() <= _foundry.m_maxFuel - 1f)
            {
                Logistics.Carried.RemoveItem(fuel, 1);
                _foundry.m_nview.InvokeRPC("RPC_AddFuel");
                AddHandled(1);
                Animation.PlaySwing();
                return;
            }

            var cast = CarriedCast();
            // The cast needs a free slot now, and its prefab must be in the catalogue and allowed
            // by the foundry.
            if (cast != null && _foundry.GetFreeSlot() != -1 &&
                Catalogue.CastPrefabs.TryGetValue(cast.m_shared.m_name, out var prefab) &&
                _foundry.IsItemAllowed(prefab))
            {
                // The foundry holds a single record, so each new cast replaces the cast and
                // crafter saved before it.
                var zdo = _foundry.m_nview.GetZDO();
                zdo.Set(CastKey, prefab);
                zdo.Set(CrafterIdKey, cast.m_crafterID);
                zdo.Set(CrafterNameKey, cast.m_crafterName ?? "");
                // Read before the item is removed from the inventory, then passed along with the
                // prefab.
                var cheated = cast.m_cheated;
                Logistics.Carried.RemoveItem(cast, 1);
                _foundry.m_nview.InvokeRPC("RPC_AddItem", prefab, cheated);
                AddHandled(1);
                Animation.PlaySwing();
                return;
            }

            _visited.Add(_foundry);
            _foundry = null;
        }

        private void Face()
        {
            // Turns only on the horizontal plane. Gather has already stopped movement before
            // calling this.
            var delta = _foundry.transform.position - transform.position;
            delta.y = 0f;
            if (delta.sqrMagnitude > 0.01f)
            {
                Character.SetLookDir(delta.normalized);
                Ai.LookTowards(delta);
            }
        }
    }
}
