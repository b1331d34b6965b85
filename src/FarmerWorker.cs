/*
 * Runs one farmer worker as a phase machine that plants crops on tilled soil and harvests ripe
 * ones inside its job area. BeginRound resets the per-round state and starts a round only if there
 * is something to do: a ripe crop, carried items of ours, or a crop family that has both supply
 * and a free reachable spot. After that, RunTask calls the handler for the current _phase on each
 * tick. Most handlers do one step and hand control back to Plan, which picks the next job in a
 * fixed order: deposit when full, continue the planting batch, harvest the nearest ripe crop,
 * start a new batch, deposit leftovers, or end the round. The batch fields, the harvest target and
 * the _ours name set carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// The farmer. Walks the area around her, recognises tilled soil, and plants saplings and crops. She harvests ripe crops on tilled soil, emptying her inventory to a chest as she goes.
    /// </summary>
    public class FarmerWorker : WorkerBrain
    {
        /// <summary>
        /// Plan is the hub. Fetch, Walk, Plant, Harvest and Collect all return to Plan when they
        /// finish or fail, and Deposit returns to Plan through StartDeposit.
        /// </summary>
        private enum Phase { Plan, Fetch, Walk, Plant, Harvest, Collect, Deposit }

        /// <summary>
        /// Seconds the worker stands still at a planting spot before the sapling is placed. Walk
        /// loads this into _timer and PlantNow counts it down.
        /// </summary>
        private const float PlantTime = 0.6f;
        /// <summary>
        /// Caps the Navigator.CanReach calls made by one FindSpots call. Sorted spots beyond the
        /// cap are not checked in that call.
        /// </summary>
        private const int MaxReachChecks = 30;
        /// <summary>
        /// Seconds between picking a crop and the first scan for its drops.
        /// </summary>
        private const float HarvestWait = 0.9f;
        /// <summary>
        /// Seconds between later scans for drops around the harvested crop.
        /// </summary>
        private const float CollectInterval = 0.3f;
        /// <summary>
        /// Only scans that find a drop but fail to pick it up count toward this limit, because a
        /// successful pickup resets the counter to zero. The 13th such scan in a row ends
        /// collecting.
        /// </summary>
        private const int MaxCollectTries = 12;
        /// <summary>
        /// Drops within this many metres of the harvested crop's position are collected.
        /// </summary>
        private const float DropRadius = 3f;
        /// <summary>
        /// Once empty slots fall to 2 or fewer while our items are carried, Plan sends the worker
        /// to deposit before doing anything else.
        /// </summary>
        private const int FullSlots = 2;
        private const float FineStep = 0.5f;
        private const float CoarseStep = 1f;

        private Phase _phase;
        /// <summary>
        /// Crop type of the current planting batch. StartBatch sets it, Plan uses it to decide
        /// whether the batch can continue, and BeginRound clears it.
        /// </summary>
        private PlantType _batchType;
        /// <summary>
        /// Ripe crop being walked to or harvested. It is cleared once picked, when it turns out
        /// already picked, when the walk fails, and at round end.
        /// </summary>
        private Pickable _harvest;
        /// <summary>
        /// Where the last crop stood when it was picked. Collect searches around this point for
        /// drops.
        /// </summary>
        private Vector3 _collectPos;
        /// <summary>
        /// Countdown shared by the Plant, Harvest and Collect phases, so only the phase currently
        /// running uses it.
        /// </summary>
        private float _timer;
        /// <summary>
        /// Per-round counts, zeroed in BeginRound. OnRoundEnded adds them together for the idle
        /// status.
        /// </summary>
        private int _planted;
        private int _harvested;
        private int _handledLastRound;
        /// <summary>
        /// Set when some family had supply but no spot. It is read together with _noSupply to
        /// choose the idle note.
        /// </summary>
        private bool _noSpots;
        /// <summary>
        /// Counts spots whose reachability is still pending or was just put under suspicion. If
        /// BeginRound finds no work while this is above zero, it asks for a retry after 15 seconds.
        /// </summary>
        private int _pendingChecks;
        /// <summary>
        /// Set when some family had no type with enough supply.
        /// </summary>
        private bool _noSupply;

        internal override WorkerRole Role => WorkerRoles.Farmer;

        /// <summary>
        /// For example, 3 plants and 2 harvests last round give "Idle (planted/harvested 5 last
        /// round)".
        /// </summary>
        protected override string IdleStatus() => _handledLastRound > 0 ? $"Idle (planted/harvested {_handledLastRound} last round)" : "Idle";

        /// <summary>
        /// Dropping the harvest target and the batch here keeps the next round from resuming spots
        /// or crops chosen under old conditions.
        /// </summary>
        protected override void OnRoundEnded(bool finished)
        {
            _harvest = null;
            _batchSpots.Clear();
            _handledLastRound = _planted + _harvested;
        }

        /// <summary>
        /// True for the required item of any catalogued crop, whether it is a seed or a raw crop
        /// used for planting.
        /// </summary>
        internal override bool WantsItem(string sharedName)
        {
            return PlantCatalogue.Crops.Any(t => t.RequiredShared == sharedName);
        }

        /// <summary>
        /// Adds what is carried to what Logistics reports as available. For example, 4 carried plus
        /// 10 available gives 14.
        /// </summary>
        private int Supply(string sharedName)
        {
            return Logistics.Carried.CountItems(sharedName) + Logistics.AvailableTo(sharedName);
        }

        /// <summary>
        /// Only item names this farmer fetched or picked up, in this round or an earlier one, count
        /// as ours, so carried items from elsewhere are never deposited.
        /// </summary>
        private bool IsOurs(ItemDrop.ItemData item)
        {
            // A null item is never ours.
            return item != null && _ours.Contains(item.m_shared.m_name);
        }

        /// <summary>
        /// Our carried items are split by PlantCatalogue.IsSeedName. StartDeposit sends seeds to an
        /// input chest and everything else to an output chest.
        /// </summary>
        private bool CarryingSeeds()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (IsOurs(item) && PlantCatalogue.IsSeedName(item.m_shared.m_name))
                {
                    return true;
                }
            }
            return false;
        }

        private bool CarryingOther()
        {
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (IsOurs(item) && !PlantCatalogue.IsSeedName(item.m_shared.m_name))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Tilled soil is ground whose heightmap reports it as cultivated.</summary>
        private static bool IsCultivatedSpot(Vector3 p, out Heightmap heightmap)
        {
            // With no heightmap under the point, the ground counts as untilled.
            heightmap = Heightmap.FindHeightmap(p);
            return heightmap != null && heightmap.IsCultivated(p);
        }

        /// <summary>
        /// Returns every valid, unpicked Pickable in the job area that stands on tilled soil and
        /// has not failed this round. It does not check what the Pickable yields.
        /// </summary>
        private List<Pickable> RipeCrops()
        {
            var ripe = new List<Pickable>();
            // Scans all Pickables in the scene. This runs in BeginRound and on each Plan through
            // NearestRipe.
            foreach (Pickable pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pickable == null || pickable.m_nview == null || !pickable.m_nview.IsValid() || pickable.m_picked || _failedPickables.Contains(pickable) || !InJobArea(pickable.transform.position))
                {
                    continue;
                }
                if (!IsCultivatedSpot(pickable.transform.position, out _))
                {
                    continue;
                }
                ripe.Add(pickable);
            }
            return ripe;
        }

        /// <summary>How much of each crop there is counts growing plants, ripe crops on tilled soil and what was planted this round.</summary>
        private Dictionary<string, int> CountFamilies()
        {
            // Every family starts at zero, so a family with nothing growing still appears and
            // sorts ahead of the others.
            var counts = new Dictionary<string, int>();
            foreach (PlantType type in PlantCatalogue.Crops)
            {
                counts[type.Family] = 0;
            }
            foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                if (plant == null || !InJobArea(plant.transform.position))
                {
                    continue;
                }
                // Plants whose catalogue type is a tree are left out of the counts.
                PlantType type = PlantCatalogue.Of(plant.gameObject);
                if (type != null && type.IsTree)
                {
                    type = null;
                }
                if (type != null)
                {
                    counts[type.Family]++;
                }
            }
            foreach (Pickable pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pickable == null || pickable.m_itemPrefab == null || !InJobArea(pickable.transform.position) || !IsCultivatedSpot(pickable.transform.position, out _))
                {
                    continue;
                }
                // A ripe crop counts once, toward the first catalogued crop whose yield name
                // matches the item it drops.
                string yield = pickable.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                foreach (PlantType type in PlantCatalogue.Crops)
                {
                    if (type.YieldShared == yield)
                    {
                        counts[type.Family]++;
                        break;
                    }
                }
            }
            // Only families already present from the catalogue receive the tally of what was
            // planted this round.
            foreach (KeyValuePair<string, int> made in _plantedByFamily)
            {
                if (counts.ContainsKey(made.Key))
                {
                    counts[made.Key] += made.Value;
                }
            }
            return counts;
        }

        /// <summary>Cultivated ground the plant is allowed on: the right biome, not under something, not on something else, free for its growth radius.</summary>
        private List<Vector3> FindSpots(PlantType type, int max)
        {
            // The first mask is used to test clearance around a spot, and the second to test for
            // anything overhead.
            int groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            int roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
            float radius = WorkerConfig.JobRadius.Value;
            var spots = new List<Vector3>();
            // Starts from the spots planted this round, so a new batch keeps its distance from
            // them.
            var occupied = new List<Occupied>(_plantedSpots);
            int wrongBiome = 0;

            foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                // Objects up to 5 m beyond the job radius still count, so spots near the edge
                // respect plants just outside it.
                if (plant != null && Utils.DistanceXZ(plant.transform.position, Home) <= radius + 5f)
                {
                    occupied.Add(new Occupied { Position = plant.transform.position, Radius = plant.m_growRadius });
                }
            }
            foreach (Pickable pickable in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
            {
                if (pickable != null && Utils.DistanceXZ(pickable.transform.position, Home) <= radius + 5f && IsCultivatedSpot(pickable.transform.position, out _))
                {
                    // Ripe crops carry no growth radius here, so the radius of the type being
                    // planted stands in for theirs.
                    occupied.Add(new Occupied { Position = pickable.transform.position, Radius = type.Plant.m_growRadius });
                }
            }

            // Steps in whole metres across a square around Home. The four offsets below turn this
            // into a half-metre grid. For example, a radius of 10 gives 21 × 21 cells and at most
            // 1764 candidate spots.
            for (float dx = -radius; dx <= radius; dx++)
            {
                for (float dz = -radius; dz <= radius; dz++)
                {
                    var candidate = new Vector3(Home.x + dx, Home.y, Home.z + dz);
                    if (!InJobArea(candidate) || !IsCultivatedSpot(candidate, out _))
                    {
                        continue;
                    }
                    foreach (Vector2 offset in new[] { Vector2.zero, new Vector2(0.5f, 0f), new Vector2(0f, 0.5f), new Vector2(0.5f, 0.5f) })
                    {
                        var spot = new Vector3(candidate.x + offset.x, 0f, candidate.z + offset.y);
                        // The final spot sits at the actual ground height rather than Home's
                        // height.
                        spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                        if (!IsCultivatedSpot(spot, out _))
                        {
                            continue;
                        }
                        if (!PlantCatalogue.BiomeAllows(type, spot))
                        {
                            wrongBiome++;
                            continue;
                        }
                        // A sphere of growth radius + 0.2, raised 0.15 m, must touch nothing on
                        // the ground mask.
                        if (Physics.CheckSphere(spot + Vector3.up * 0.15f, type.Plant.m_growRadius + 0.2f, groundMask))
                        {
                            continue;
                        }
                        // Any roof-mask collider within 100 m straight up rejects the spot.
                        if (Physics.Raycast(spot + Vector3.up * 0.2f, Vector3.up, out _, 100f, roofMask))
                        {
                            continue;
                        }
                        bool blocked = false;
                        foreach (Occupied other in occupied)
                        {
                            // Spacing rule: the distance must be at least the larger of the two
                            // radii plus SpacingMargin. For example, radii 0.5 and 1.0 need at
                            // least 1.0 + margin.
                            blocked |= Utils.DistanceXZ(other.Position, spot) < Mathf.Max(type.Plant.m_growRadius, other.Radius) + PlantCatalogue.SpacingMargin;
                        }
                        if (!blocked)
                        {
                            spots.Add(spot);
                        }
                    }
                }
            }

            // The log fires once per type per round, because _loggedBiome is cleared in
            // BeginRound. It fires only when nothing was found and at least one spot was rejected
            // for its biome.
            if (spots.Count == 0 && wrongBiome > 0 && _loggedBiome.Add(type))
            {
                DvergrWorkersPlugin.Log.LogInfo("Farmer: " + type.Prefab.name + " cannot be planted here, wrong biome (" + Heightmap.FindBiome(Home) + " is not in plant biomes " + type.Plant.m_biome + (type.Piece.m_onlyInBiome != Heightmap.Biome.None ? ", piece biomes " + type.Piece.m_onlyInBiome : "") + ")");
            }

            Vector3 here = transform.position;
            // Spots are sorted nearest first from the worker. Reach checks therefore go to close
            // spots first, and the batch is walked in this order.
            spots.Sort((a, b) => Vector3.Distance(a, here).CompareTo(Vector3.Distance(b, here)));

            var reachable = new List<Vector3>();
            int reachChecks = 0;
            foreach (Vector3 spot in spots)
            {
                bool bunched = false;
                foreach (Vector3 taken in reachable)
                {
                    // Chosen spots must also keep spacing from one another, since spots in
                    // neighbouring half-metre offsets can be too close together.
                    bunched |= Utils.DistanceXZ(taken, spot) < type.Plant.m_growRadius + PlantCatalogue.SpacingMargin;
                }
                if (bunched || UnreachableSpots.IsKnown(spot))
                {
                    continue;
                }
                // Spots still awaiting a reachability verdict are skipped, but they are counted so
                // that BeginRound can schedule a retry.
                if (UnreachableSpots.IsPending(spot))
                {
                    _pendingChecks++;
                    continue;
                }
                // The post-increment allows 30 CanReach calls. The next spot that would need a
                // check ends the loop.
                if (reachChecks++ >= MaxReachChecks)
                {
                    break;
                }
                Vector3 target = spot;
                // A failed CanReach only marks the spot as suspect. Walk marks a spot as known
                // unreachable only after actual navigation to it fails.
                if (Navigator.CanReach(from => target))
                {
                    reachable.Add(spot);
                    if (reachable.Count >= max)
                    {
                        break;
                    }
                }
                else
                {
                    UnreachableSpots.Suspect(spot);
                    _pendingChecks++;
                }
            }
            return reachable;
        }

        /// <summary>
        /// If several types of a family share the same Raw flag, the last one in catalogue order is
        /// chosen. Types that failed to fetch this round are skipped.
        /// </summary>
        private PlantType ChooseType(string family)
        {
            PlantType seedType = null;
            PlantType raw = null;
            foreach (PlantType type in PlantCatalogue.Crops)
            {
                if (type.Family != family || _failedTypes.Contains(type))
                {
                    continue;
                }
                if (type.Raw)
                {
                    raw = type;
                }
                else
                {
                    seedType = type;
                }
            }
            // Worked example with a seed reserve of 10 and Amount 1: 12 seeds returns the seed
            // type; 8 seeds and 3 raw returns raw; 8 seeds and 0 raw falls through to the seed
            // type, because 8 ≥ 1.
            int seedSupply = seedType != null ? Supply(seedType.RequiredShared) : 0;
            int rawSupply = raw != null ? Supply(raw.RequiredShared) : 0;
            // Seeds are used first while supply is above the reserve; raw crops come next, and
            // the reserve is dipped into only as a last resort.
            if (seedType != null && seedSupply > WorkerConfig.SeedReserve.Value)
            {
                return seedType;
            }
            if (raw != null && rawSupply >= raw.Amount)
            {
                return raw;
            }
            if (seedType != null && seedSupply >= seedType.Amount)
            {
                return seedType;
            }
            return null;
        }

        /// <summary>
        /// Clears all per-round state, then only checks whether any work exists, without committing
        /// to it. A single spot from FindSpots is enough to start.
        /// </summary>
        protected override bool BeginRound()
        {
            _planted = 0;
            _harvested = 0;
            _noSpots = false;
            _pendingChecks = 0;
            _noSupply = false;
            _failedTypes.Clear();
            _loggedBiome.Clear();
            _failedPickables.Clear();
            _plantedByFamily.Clear();
            _plantedSpots.Clear();
            _batchSpots.Clear();
            _batchType = null;
            _harvest = null;

            if (!PlantCatalogue.Crops.Any())
            {
                IdleNote = "No crops found in the cultivator";
                return false;
            }

            bool plantable = false;
            // A ripe crop or any carried item of ours counts as work, and no spot search is needed
            // in that case.
            bool tookWork = RipeCrops().Count > 0 || CarryingOther() || CarryingSeeds();
            if (!tookWork)
            {
                // Families are tried from fewest plants upward. The first one with both a usable
                // type and a free spot starts the round.
                foreach (string family in OrderedFamilies(CountFamilies()))
                {
                    PlantType type = ChooseType(family);
                    if (type == null)
                    {
                        _noSupply = true;
                        continue;
                    }
                    List<Vector3> spots = FindSpots(type, 1);
                    plantable |= spots.Count > 0;
                    if (spots.Count > 0)
                    {
                        tookWork = true;
                        break;
                    }
                    _noSpots = true;
                }
            }

            if (!tookWork)
            {
                _handledLastRound = 0;
                if (_pendingChecks > 0)
                {
                    // some spots are still waiting for their reachability check.
                    RetrySoon(15f);
                }
                IdleNote = NothingToDoNote();
                return false;
            }
            // The tool is equipped before the first Plan tick.
            Equipment.EquipTool();
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Farmer round started");
            return true;
        }

        private string NothingToDoNote()
        {
            // If both flags are set, or neither, no note is given.
            if (_noSupply && !_noSpots)
            {
                return "Waiting for seeds in a chest";
            }
            if (_noSpots && !_noSupply)
            {
                return "No free tilled soil to plant";
            }
            return null;
        }

        private static List<string> OrderedFamilies(Dictionary<string, int> counts)
        {
            var families = new List<string>(counts.Keys);
            // Sorts families in ascending order of count. For example, {carrot: 3, turnip: 0} puts
            // turnip first. List.Sort is not stable, so families with equal counts come in no
            // fixed order.
            families.Sort((a, b) => counts[a].CompareTo(counts[b]));
            return families;
        }

        /// <summary>
        /// Returns the handler's result. A false result goes with the round having been ended by
        /// that handler.
        /// </summary>
        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan:
                    return Plan();
                case Phase.Fetch:
                    return Fetch(dt);
                case Phase.Walk:
                    return Walk(dt);
                case Phase.Plant:
                    return PlantNow(dt);
                case Phase.Harvest:
                    return HarvestNow(dt);
                case Phase.Collect:
                    return Collect(dt);
                case Phase.Deposit:
                    return Deposit(dt);
            }
            return false;
        }

        /// <summary>
        /// Ends the round as unfinished and keeps the reason as the idle note.
        /// </summary>
        private bool Abort(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo("Farmer stopping: " + reason);
            IdleNote = reason;
            EndRound(false);
            return false;
        }

        private bool Plan()
        {
            // Depositing comes first when nearly full, so that later pickups have room.
            if ((CarryingOther() || CarryingSeeds()) && Logistics.Carried.GetEmptySlots() <= FullSlots)
            {
                return StartDeposit();
            }

            // The batch continues only while at least one plant's worth of the required item is
            // carried. Otherwise the remaining spots are dropped and planned again.
            if (_batchSpots.Count > 0 && _batchType != null && Logistics.Carried.CountItems(_batchType.RequiredShared) >= _batchType.Amount)
            {
                return BeginWalk(_batchSpots[0], "Walking to plant " + _batchType.Prefab.name.Replace("sapling_", ""), Phase.Plant);
            }
            _batchSpots.Clear();

            Pickable ripe = NearestRipe();
            if (ripe != null)
            {
                _harvest = ripe;
                Pickable target = ripe;
                // Walks to the closest point on the crop's colliders. If no path starts, the crop
                // is excluded for the rest of the round, and Plan runs again on the next tick.
                if (Navigator.Begin(ripe.name, from => WorkerNavigator.ClosestPointOnColliders(target.gameObject, from), true))
                {
                    _phase = Phase.Walk;
                    _nextAfterWalk = Phase.Harvest;
                    SetStatus("Walking to ripe " + ripe.name.Replace("Pickable_", "").Replace("(Clone)", ""));
                }
                else
                {
                    _failedPickables.Add(ripe);
                    _harvest = null;
                }
                return true;
            }

            // StartBatch either fetches items or loops straight back to Plan, which then walks to
            // the first batch spot.
            if (StartBatch())
            {
                return true;
            }
            // With nothing left to plant or harvest, leftovers are delivered before the round
            // ends.
            if (CarryingOther() || CarryingSeeds())
            {
                return StartDeposit();
            }
            if (_planted + _harvested == 0)
            {
                IdleNote = NothingToDoNote();
            }
            EndRound(true);
            return false;
        }

        /// <summary>
        /// Picks the ripe crop at the shortest straight-line distance from the worker.
        /// </summary>
        private Pickable NearestRipe()
        {
            Pickable best = null;
            float nearest = float.MaxValue;
            foreach (Pickable ripe in RipeCrops())
            {
                float range = Vector3.Distance(ripe.transform.position, transform.position);
                if (range < nearest)
                {
                    nearest = range;
                    best = ripe;
                }
            }
            return best;
        }

        /// <summary>
        /// Worked example: PlantsPerTrip 5, 5 spots found, supply 7 and Amount 2 give affordable =
        /// min(5, 7 / 2 = 3) = 3. With 1 already carried, needed = 3 × 2 − 1 = 5.
        /// </summary>
        private bool StartBatch()
        {
            foreach (string family in OrderedFamilies(CountFamilies()))
            {
                PlantType type = ChooseType(family);
                if (type == null)
                {
                    _noSupply = true;
                    continue;
                }
                List<Vector3> spots = FindSpots(type, WorkerConfig.PlantsPerTrip.Value);
                if (spots.Count == 0)
                {
                    _noSpots = true;
                    continue;
                }
                int supply = Supply(type.RequiredShared);
                int affordable = Math.Min(spots.Count, supply / type.Amount);
                if (affordable <= 0)
                {
                    continue;
                }
                _batchType = type;
                _batchSpots.Clear();
                _batchSpots.AddRange(spots.GetRange(0, affordable));
                // The required item's name becomes ours, so any leftovers are returned to a chest
                // later.
                _ours.Add(type.RequiredShared);
                int needed = affordable * type.Amount - Logistics.Carried.CountItems(type.RequiredShared);
                if (needed > 0)
                {
                    string shared = type.RequiredShared;
                    if (Logistics.BeginFetchAny(i => i.m_shared.m_name == shared, needed))
                    {
                        _phase = Phase.Fetch;
                        SetStatus("Fetching " + shared.TrimStart('$').Replace("item_", "") + " to plant");
                        return true;
                    }
                    DvergrWorkersPlugin.Log.LogInfo("Farmer fetch failed: " + Logistics.Reason);
                    // Excluding the type for this round lets ChooseType fall back to another type
                    // in the same family, or lets the loop try the next family.
                    _failedTypes.Add(type);
                    _batchSpots.Clear();
                    continue;
                }
                _phase = Phase.Plan;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any result other than Moving goes back to Plan. Plan then decides from what is actually
        /// carried whether the batch can go on.
        /// </summary>
        private bool Fetch(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving:
                    return true;
                case LogisticsResult.Failed:
                    DvergrWorkersPlugin.Log.LogInfo("Farmer fetch failed: " + Logistics.Reason);
                    if (_batchType != null)
                    {
                        _failedTypes.Add(_batchType);
                    }
                    break;
            }
            _phase = Phase.Plan;
            return true;
        }

        /// <summary>
        /// If no path starts, only the first batch spot, the one that was targeted, is discarded.
        /// </summary>
        private bool BeginWalk(Vector3 spot, string status, Phase next)
        {
            if (!Navigator.Begin("spot", from => spot, true))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to a planting spot, skipping");
                if (_batchSpots.Count > 0)
                {
                    _batchSpots.RemoveAt(0);
                }
                _phase = Phase.Plan;
                return true;
            }
            _nextAfterWalk = next;
            _phase = Phase.Walk;
            SetStatus(status);
            return true;
        }

        private bool Walk(float dt)
        {
            // Stops the walk if the target crop was picked or removed on the way.
            if (_nextAfterWalk == Phase.Harvest && (_harvest == null || _harvest.m_picked))
            {
                _harvest = null;
                _phase = Phase.Plan;
                return true;
            }
            switch (Navigator.Step(dt))
            {
                case NavResult.Moving:
                    return true;
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    // Harvesting waits 0.2 seconds and planting waits PlantTime before acting.
                    _timer = _nextAfterWalk == Phase.Harvest ? 0.2f : PlantTime;
                    _phase = _nextAfterWalk;
                    break;
                case NavResult.Failed:
                    if (_nextAfterWalk == Phase.Harvest && _harvest != null)
                    {
                        _failedPickables.Add(_harvest);
                        _harvest = null;
                    }
                    else if (_batchSpots.Count > 0)
                    {
                        // drop the unreachable spot and the ones close to it, the rest of the batch stays.
                        Vector3 failed = _batchSpots[0];
                        // Marking the spot as known unreachable keeps FindSpots from offering it
                        // again. Other batch spots within 4 m are dropped along with it.
                        UnreachableSpots.Add(failed);
                        _batchSpots.RemoveAll(s => Utils.DistanceXZ(s, failed) < 4f);
                    }
                    _phase = Phase.Plan;
                    break;
            }
            return true;
        }

        private bool PlantNow(float dt)
        {
            // After the wait, the first spot is removed from the batch whether or not planting
            // succeeds. Tilled soil, biome and clearance are checked again at this point.
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0f)
            {
                return true;
            }
            if (_batchSpots.Count == 0 || _batchType == null)
            {
                _phase = Phase.Plan;
                return true;
            }
            Vector3 spot = _batchSpots[0];
            _batchSpots.RemoveAt(0);
            PlantType type = _batchType;

            ItemDrop.ItemData seed = null;
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                // One stack must hold at least Amount items. Enough items split across smaller
                // stacks does not count.
                if (item.m_shared.m_name == type.RequiredShared && item.m_stack >= type.Amount)
                {
                    seed = item;
                    break;
                }
            }
            int blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            if (seed != null && IsCultivatedSpot(spot, out _) && PlantCatalogue.BiomeAllows(type, spot) && !Physics.CheckSphere(spot + Vector3.up * 0.15f, type.Plant.m_growRadius + 0.2f, blockers))
            {
                Logistics.Carried.RemoveItem(seed, type.Amount);
                // Places the crop's prefab with a random rotation about the vertical axis and
                // plays the piece's place effect.
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                GameObject planted = UnityEngine.Object.Instantiate(type.Prefab, spot, rotation);
                type.Piece.m_placeEffect.Create(spot, rotation, planted.transform, 1f);
                Animation.PlaySwing();
                DvergrWorkersPlugin.Log.LogInfo("Farmer planted " + type.Prefab.name + " in " + Heightmap.FindBiome(spot) + " (plant biomes " + type.Plant.m_biome + ", piece biomes " + type.Piece.m_onlyInBiome + ")");
                _planted++;
                _plantedSpots.Add(new Occupied { Position = spot, Radius = type.Plant.m_growRadius });
                // This per-family tally feeds CountFamilies, so planting this round shifts which
                // family is chosen next.
                _plantedByFamily[type.Family] = _plantedByFamily.TryGetValue(type.Family, out int seen) ? seen + 1 : 1;
                SetStatus("Planting " + type.Prefab.name.Replace("sapling_", ""));
            }
            _phase = Phase.Plan;
            return true;
        }

        /// <summary>
        /// Takes network ownership of the crop before interacting with it. The crop's position is
        /// kept so Collect can find its drops.
        /// </summary>
        private bool HarvestNow(float dt)
        {
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0f)
            {
                return true;
            }
            if (_harvest == null || _harvest.m_picked)
            {
                _harvest = null;
                _phase = Phase.Plan;
                return true;
            }
            _collectPos = _harvest.transform.position;
            _harvest.m_nview.ClaimOwnership();
            _harvest.Interact(Humanoid, false, false);
            _harvested++;
            Animation.PlaySwing();
            _harvest = null;
            _collectTries = 0;
            _timer = HarvestWait;
            _phase = Phase.Collect;
            SetStatus("Harvesting");
            return true;
        }

        private int _collectTries;

        private bool Collect(float dt)
        {
            _timer -= dt;
            if (_timer > 0f)
            {
                return true;
            }
            _timer = CollectInterval;

            ItemDrop drop = null;
            // Takes the first drop of any item within DropRadius, not only the crop's yield.
            foreach (ItemDrop item in ItemDrop.s_instances)
            {
                if (item != null && item.m_itemData != null && Vector3.Distance(item.transform.position, _collectPos) < DropRadius)
                {
                    drop = item;
                    break;
                }
            }
            // Collecting ends as soon as a scan finds no drop, or once the try limit is exceeded.
            if (drop == null || ++_collectTries > MaxCollectTries)
            {
                _phase = Phase.Plan;
                return true;
            }
            drop.RequestOwn();
            string shared = drop.m_itemData.m_shared.m_name;
            if (Humanoid.Pickup(drop.gameObject, false, false))
            {
                // A picked-up item's name becomes ours, so it is deposited later.
                _ours.Add(shared);
                _collectTries = 0;
            }
            return true;
        }

        /// <summary>
        /// Crops go to an output chest before seeds go to an input chest. A failed start for crops
        /// aborts the round, while a failed start for seeds ends it as finished.
        /// </summary>
        private bool StartDeposit()
        {
            if (CarryingOther())
            {
                if (!Logistics.BeginDeposit(i => IsOurs(i) && !PlantCatalogue.IsSeedName(i.m_shared.m_name), ChestKind.Output))
                {
                    return Abort(Logistics.Reason);
                }
                _phase = Phase.Deposit;
                SetStatus("Delivering crops to a chest");
                return true;
            }
            if (CarryingSeeds())
            {
                // seeds go back to the seed chest.
                if (!Logistics.BeginDeposit(i => IsOurs(i) && PlantCatalogue.IsSeedName(i.m_shared.m_name), ChestKind.Input))
                {
                    EndRound(true);
                    return false;
                }
                _phase = Phase.Deposit;
                SetStatus("Returning seeds to a chest");
                return true;
            }
            _phase = Phase.Plan;
            return true;
        }

        /// <summary>
        /// After a transfer, StartDeposit runs again, which moves on to seeds or returns to Plan.
        /// </summary>
        private bool Deposit(float dt)
        {
            LogisticsResult result = Logistics.Step(dt);
            if (result == LogisticsResult.Moving)
            {
                return true;
            }
            if (result == LogisticsResult.Failed)
            {
                return Abort(Logistics.Reason);
            }
            if (Logistics.Transferred == 0)
            {
                // the chest will not take these, walking there again with the same items just repeats it forever.
                return Abort("Output chests are full");
            }
            return StartDeposit();
        }

        /// <summary>
        /// Batch spots in nearest-first order. Planting and failures always remove from the front.
        /// </summary>
        private readonly List<Vector3> _batchSpots = new List<Vector3>();
        private readonly HashSet<PlantType> _loggedBiome = new HashSet<PlantType>();
        private readonly HashSet<PlantType> _failedTypes = new HashSet<PlantType>();
        private readonly HashSet<Pickable> _failedPickables = new HashSet<Pickable>();
        /// <summary>
        /// Item names counted as ours. BeginRound does not clear this set, so it persists across
        /// rounds.
        /// </summary>
        private readonly HashSet<string> _ours = new HashSet<string>();
        private readonly Dictionary<string, int> _plantedByFamily = new Dictionary<string, int>();
        private readonly List<Occupied> _plantedSpots = new List<Occupied>();
        /// <summary>
        /// The phase Walk switches to on arrival. It also tells Walk whether a failure belongs to a
        /// crop or to a batch spot.
        /// </summary>
        private Phase _nextAfterWalk = Phase.Plant;
    }
}
