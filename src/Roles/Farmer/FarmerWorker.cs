/*
 * Runs a farmer worker in rounds. BeginRound decides whether there is anything to harvest, tidy,
 * deliver or plant. RunTask then advances a phase machine each tick: Plan picks the next job, and
 * the other phases walk, fetch, plant, harvest, collect, gather or deposit before handing back to
 * Plan, going on to another phase or ending the round. Planting works in batches: StartBatch takes
 * the crop family with the fewest plants, a type it can afford and free spots from a background
 * survey of tilled ground, and fetches the seeds first when too few are carried. Items fetched,
 * harvested or gathered are remembered by shared name, so only those are delivered or returned
 * later. Most per-round state is cleared in BeginRound, and reach checks are limited per planning
 * pass by both a count and a path-time budget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DvergrWorkers.Roles.Farmer
{
    // Plants crops on tilled soil in the job area, harvests ripe ones and delivers them.
    public class FarmerWorker : WorkerBrain
    {
        /// <summary>
        /// The states RunTask dispatches on. Each phase either stays in place while it works, hands
        /// over to another phase, returns to Plan or ends the round, so Plan is where a new job is
        /// chosen.
        /// </summary>
        private enum Phase
        {
            Plan,
            Fetch,
            Walk,
            Plant,
            Harvest,
            Collect,
            Deposit,
            Gather
        }

        private Phase _phase;
        /// <summary>
        /// The phase Walk switches to on arrival. Plan and BeginWalk set it together with the
        /// switch to Walk, and Walk also reads it to decide which target to give up on when
        /// navigation fails.
        /// </summary>
        private Phase _nextAfterWalk = Phase.Plant;
        /// <summary>
        /// Crop type of the current planting batch; it pairs with _batchSpots, and Plan keeps
        /// walking to _batchSpots[0] only while at least one stack of this type's required item is
        /// carried.
        /// </summary>
        private PlantType _batchType;
        /// <summary>
        /// Remaining spots of the batch, nearest first; PlantNow takes them from the front, one per
        /// tick of planting, whether or not the plant is placed.
        /// </summary>
        private readonly List<Vector3> _batchSpots = new List<Vector3>();
        /// <summary>
        /// Types whose wrong-biome message has been logged this round; HashSet.Add returning false
        /// keeps the message from repeating.
        /// </summary>
        private readonly HashSet<PlantType> _loggedBiome = new HashSet<PlantType>();
        /// <summary>
        /// Types given up on for the rest of the round after a failed fetch; ChooseType and
        /// StartBatch skip them.
        /// </summary>
        private readonly HashSet<PlantType> _failedTypes = new HashSet<PlantType>();
        /// <summary>
        /// Pickables that could not be walked to this round; RipeCrops leaves them out, so
        /// NearestRipe does not choose them again.
        /// </summary>
        private readonly HashSet<Pickable> _failedPickables = new HashSet<Pickable>();
        /// <summary>
        /// Shared item names this farmer fetched, harvested or gathered. Only carried items with
        /// these names are deposited, so other items in the inventory stay put. BeginRound does not
        /// clear this set, so names gathered in earlier rounds still count.
        /// </summary>
        private readonly HashSet<string> _ours = new HashSet<string>();

        /// <summary>
        /// Pickable being walked to or harvested; cleared once picked, when the walk fails, and at
        /// round end.
        /// </summary>
        private Pickable _harvest;
        /// <summary>
        /// Centre of the search in Collect and Gather; HarvestNow sets it to the harvested
        /// pickable's position, and Walk sets it to the loose item's position when arriving for a
        /// Gather.
        /// </summary>
        private Vector3 _collectPos;
        /// <summary>
        /// Countdown shared by the Plant, Harvest, Collect and Gather phases, counted down by the
        /// frame time dt.
        /// </summary>
        private float _timer;
        /// <summary>
        /// Scans made in Collect or Gather since the last successful pickup; once it passes
        /// MaxCollectTries the phase gives up and returns to Plan.
        /// </summary>
        private int _collectTries;

        /// <summary>
        /// Plants set this round per family; CountFamilies adds these to its totals, so the next
        /// batch choice reflects this round's planting.
        /// </summary>
        private readonly Dictionary<string, int> _plantedByFamily = new Dictionary<string, int>();
        /// <summary>
        /// Spots planted this round with their grow radius; OccupiedSpots adds them first, so later
        /// FindSpots calls keep clear of new plants.
        /// </summary>
        private readonly List<Occupied> _plantedSpots = new List<Occupied>();
        /// <summary>
        /// Survey of tilled spots around home. BeginRound refreshes it when stale, BackgroundWork
        /// advances it between rounds, and FindSpots reads its spots and their biomes.
        /// </summary>
        private readonly CultivatedSurvey _survey = new CultivatedSurvey();
        /// <summary>
        /// One grid reused by every OccupiedSpots call, which clears and refills it.
        /// </summary>
        private readonly OccupiedGrid _occupied = new OccupiedGrid();
        /// <summary>
        /// _planted and _harvested are reset in BeginRound and summed into _handledLastRound when
        /// the round ends, which IdleStatus shows.
        /// </summary>
        private int _planted;
        private int _harvested;
        private int _handledLastRound;
        /// <summary>
        /// Set during planning when a family had no free spot; together with _noSupply it picks the
        /// idle note in NothingToDoNote.
        /// </summary>
        private bool _noSpots;
        /// <summary>
        /// Spots skipped because a reach result is still pending, the reach budget ran out, or a
        /// reach check just failed; a positive count schedules an earlier retry.
        /// </summary>
        private int _pendingChecks;
        private bool _noSupply;

        /// <summary>
        /// Seconds the farmer stands still on arrival before the plant is placed.
        /// </summary>
        private const float PlantTime = 0.6f;
        /// <summary>
        /// Reach checks allowed per budget; together with MaxReachMilliseconds this limits path
        /// work in one planning pass.
        /// </summary>
        private const int MaxReachChecks = 30;
        private int _reachChecksLeft;
        private const double MaxReachMilliseconds = 8;
        private double _reachPathsAtStart;

        /// <summary>
        /// Starts a new budget: 30 checks, with path time measured from the current
        /// WorkerPaths.Milliseconds total. BeginRound calls this before probing families, and
        /// StartBatch calls it on every pass.
        /// </summary>
        private void ResetReachChecks()
        {
            _reachChecksLeft = MaxReachChecks;
            _reachPathsAtStart = WorkerPaths.Milliseconds;
        }

        /// <summary>
        /// True only while both budgets remain. For example, with 30 checks left but
        /// WorkerPaths.Milliseconds having grown by 8 since the reset, it is false, since 8 is not
        /// below 8.
        /// </summary>
        private bool ReachCheckAllowed()
        {
            return _reachChecksLeft > 0 &&
                   WorkerPaths.Milliseconds - _reachPathsAtStart < MaxReachMilliseconds;
        }

        /// <summary>
        /// Collect waits HarvestWait seconds after harvesting, then scans every CollectInterval
        /// seconds and gives up after MaxCollectTries scans without a pickup; DropRadius is the
        /// search distance around _collectPos.
        /// </summary>
        private const float HarvestWait = 0.9f;
        private const float CollectInterval = 0.3f;
        private const int MaxCollectTries = 12;
        private const float DropRadius = 3f;
        /// <summary>
        /// Plan starts a deposit once the farmer carries any of its own items and has this many
        /// empty slots or fewer.
        /// </summary>
        private const int FullSlots = 2;

        /// <summary>
        /// Distance from _collectPos within which Gather picks up loose items.
        /// </summary>
        private const float GatherRadius = 2.5f;
        /// <summary>
        /// Loose items given up on this round; LooseItems leaves them out.
        /// </summary>
        private readonly HashSet<ItemDrop> _looseFailed = new HashSet<ItemDrop>();
        /// <summary>
        /// Crop types whose seed was gathered loose; StartBatch plants these from what is carried
        /// before considering any fetch.
        /// </summary>
        private readonly List<PlantType> _loosePlanted = new List<PlantType>();
        private ItemDrop _looseTarget;

        /// <summary>
        /// Layers probed before planting; a spot whose probe sphere touches a collider on any of
        /// these layers is skipped.
        /// </summary>
        private static readonly int SpaceMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

        internal override WorkerRole Role { get { return WorkerRoles.Farmer; } }

        protected override string IdleStatus()
        {
            // With a nonzero count from last round, the status reports how many plants and
            // harvests it handled.
            if (_handledLastRound <= 0) return "$dw_status_idle";
            return Text.Of("$dw_status_idle_farmed", _handledLastRound);
        }

        protected override void OnRoundEnded(bool finished)
        {
            // Drops the harvest target and the rest of the batch so nothing carries into the next
            // round, then records the round's total for IdleStatus.
            _harvest = null;
            _batchSpots.Clear();
            _handledLastRound = _planted + _harvested;
        }

        internal override bool WantsItem(string sharedName)
        {
            // Any item that some crop needs, whether a seed or a raw food planted directly, is
            // wanted.
            return PlantCatalogue.Crops.Any(t => t.RequiredShared == sharedName);
        }

        private int Supply(string sharedName)
        {
            // Counts what is carried plus what logistics reports as available, so items still in
            // chests count toward affordability.
            return Logistics.Carried.CountItems(sharedName) + Logistics.AvailableTo(sharedName);
        }

        private bool IsOurs(ItemDrop.ItemData item)
        {
            // Null-safe; an item counts as ours only when its shared name was recorded in _ours.
            return item != null && _ours.Contains(item.m_shared.m_name);
        }

        private bool CarryingSeeds()
        {
            // Our carried seeds; Plan and StartDeposit use this split to send seeds back to the
            // input chest.
            foreach (var item in Logistics.Carried.GetAllItems())
            {
                if (IsOurs(item) && PlantCatalogue.IsSeedName(item.m_shared.m_name)) return true;
            }
            return false;
        }

        private bool CarryingOther()
        {
            // Our carried items that are not seeds, which covers harvested crops and raw planting
            // items; these are delivered to the output chest.
            foreach (var item in Logistics.Carried.GetAllItems())
            {
                if (IsOurs(item) && !PlantCatalogue.IsSeedName(item.m_shared.m_name)) return true;
            }
            return false;
        }

        private static bool IsCultivatedSpot(Vector3 p, out Heightmap heightmap)
        {
            // False when no heightmap covers the point; the heightmap found is handed back to the
            // caller.
            heightmap = Heightmap.FindHeightmap(p);
            return heightmap != null && heightmap.IsCultivated(p);
        }

        // The plant a loose seed grows into: the first crop whose seed this is.
        private static PlantType SeedCrop(string sharedName)
        {
            // Raw items never map to a crop here, so only gathered seeds add a type to
            // _loosePlanted.
            if (!PlantCatalogue.IsSeedName(sharedName)) return null;
            foreach (var type in PlantCatalogue.Crops)
            {
                if (!type.Raw && type.RequiredShared == sharedName) return type;
            }
            return null;
        }

        // Plantable items lying loose in the area on tilled soil.
        private List<ItemDrop> LooseItems()
        {
            var found = new List<ItemDrop>();
            // With the setting off, the list is empty, so neither BeginRound nor Plan ever chooses
            // loose-item work.
            if (!WorkerConfig.FarmerPlantsLooseSeeds.Value) return found;

            // Every crop's required item, raw food included, counts as plantable, not only seeds.
            var plantable = new HashSet<string>();
            foreach (var type in PlantCatalogue.Crops) plantable.Add(type.RequiredShared);

            foreach (var item in GroundItems.Loose(i => plantable.Contains(i.m_shared.m_name)))
            {
                Vector3 position = item.transform.position;
                // Items that failed earlier this round are skipped before the area and soil tests.
                if (_looseFailed.Contains(item)) continue;
                if (!InJobArea(position)) continue;
                Heightmap heightmap;
                if (IsCultivatedSpot(position, out heightmap)) found.Add(item);
            }
            return found;
        }

        private ItemDrop NearestLooseItem()
        {
            // Straight-line distance from the farmer's current position; null when no loose item
            // qualifies.
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            foreach (var item in LooseItems())
            {
                float d = Vector3.Distance(item.transform.position, transform.position);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = item;
                }
            }
            return best;
        }

        private List<Pickable> RipeCrops()
        {
            var found = new List<Pickable>();
            // A ripe crop is any live pickable with a valid network view that is not picked, not
            // failed this round, inside the job area and on tilled soil.
            foreach (var ripe in Scene.Pickables.All)
            {
                if (!SceneObjects<Pickable>.IsLive(ripe) || ripe.m_nview == null || !ripe.m_nview.IsValid()) continue;
                if (ripe.m_picked) continue;
                if (_failedPickables.Contains(ripe)) continue;
                Vector3 position = ripe.transform.position;
                if (!InJobArea(position)) continue;
                Heightmap heightmap;
                if (!IsCultivatedSpot(position, out heightmap)) continue;

                found.Add(ripe);
            }
            return found;
        }

        // How many plants of each crop family stand in the area, counting ripe crops
        // on tilled soil and what was planted this round.
        private Dictionary<string, int> CountFamilies()
        {
            var counts = new Dictionary<string, int>();
            // Every family starts at zero, so families with no plants at all come first in
            // OrderedFamilies.
            foreach (var type in PlantCatalogue.Crops) counts[type.Family] = 0;

            foreach (var plant in Scene.Plants.All)
            {
                if (!SceneObjects<Plant>.IsLive(plant)) continue;
                if (!InJobArea(plant.transform.position)) continue;
                PlantType type = PlantCatalogue.Of(plant.gameObject);
                // Trees never count toward a crop's quota.
                if (type != null && type.IsTree) type = null;
                if (type != null) counts[type.Family]++;
            }

            // Ripe crops count toward the first crop whose yield matches the item they drop;
            // pickables without an item prefab are skipped.
            foreach (var ripe in Scene.Pickables.All)
            {
                if (!SceneObjects<Pickable>.IsLive(ripe) || ripe.m_itemPrefab == null) continue;
                if (!InJobArea(ripe.transform.position)) continue;
                Heightmap heightmap;
                if (!IsCultivatedSpot(ripe.transform.position, out heightmap)) continue;
                string produced = ripe.m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                foreach (var type in PlantCatalogue.Crops)
                {
                    if (type.YieldShared != produced) continue;
                    counts[type.Family]++;
                    break;
                }
            }

            // Counts for families not in the catalogue are ignored rather than added.
            foreach (var planted in _plantedByFamily)
            {
                if (counts.ContainsKey(planted.Key)) counts[planted.Key] += planted.Value;
            }
            return counts;
        }

        // Spots within the area where this plant can stand: tilled, in a biome it
        // allows, clear of other plants and pieces, and reachable.
        private List<Vector3> FindSpots(PlantType type, int max)
        {
            // The grow radius sets both the crowding distance and the size of the obstacle probe.
            float radius = type.Plant.m_growRadius;
            var spots = new List<Vector3>();
            int biomeRejected = 0;
            // Survey spots are first filtered against standing plants, this round's plants and
            // ripe crops, and spots in biomes the type rejects are counted.
            OccupiedGrid taken = OccupiedSpots();
            foreach (var spot in _survey.Spots)
            {
                if (!PlantCatalogue.BiomeAllows(type, spot.Biome))
                {
                    biomeRejected++;
                    continue;
                }
                if (!taken.Crowds(spot.Position, radius, PlantCatalogue.SpacingMargin)) spots.Add(spot.Position);
            }

            // Logged once a round when the biome rules out every spot.
            if (spots.Count == 0 && biomeRejected > 0 && _loggedBiome.Add(type))
            {
                DvergrWorkersPlugin.Log.LogInfo("Farmer: " + type.Prefab.name + " cannot be planted here, wrong biome (" + Heightmap.FindBiome(Home)
                    + " is not in plant biomes " + type.Plant.m_biome
                    + (type.Piece.m_onlyInBiome != 0 ? ", piece biomes " + type.Piece.m_onlyInBiome : "") + ")");
            }

            Vector3 here = transform.position;
            // Nearest to the farmer first, so the batch is walked outward and the cap keeps the
            // closest spots.
            spots.Sort((a, b) => Vector3.Distance(a, here).CompareTo(Vector3.Distance(b, here)));

            // Spots closer to an already picked one than its grow radius are skipped,
            // as are spots known to be unreachable or with something in the way.
            var picked = new List<Vector3>();
            foreach (var spot in spots)
            {
                bool crowded = false;
                foreach (var p in picked)
                {
                    // Keeps the chosen spots apart from one another. For example, with a grow
                    // radius of 0.5 and a margin of m, a spot within 0.5 + m on the ground plane
                    // of an already chosen spot is skipped.
                    if (Utils.DistanceXZ(p, spot) < type.Plant.m_growRadius + PlantCatalogue.SpacingMargin)
                    {
                        crowded = true;
                        break;
                    }
                }
                if (crowded) continue;
                if (UnreachableSpots.IsKnown(spot)) continue;

                // Probes a sphere 0.15 above the ground, 0.2 wider than the grow radius; a radius
                // of 0.5 gives a 0.7 sphere. Any hit skips the spot.
                if (Physics.CheckSphere(spot + Vector3.up * 0.15f, radius + 0.2f, SpaceMask))
                {
                    continue;
                }

                // A result still being decided is left for a later round.
                if (UnreachableSpots.IsPending(spot))
                {
                    _pendingChecks++;
                    continue;
                }

                // A few reach checks a round at most; the rest wait for the next round.
                if (!ReachCheckAllowed())
                {
                    _pendingChecks++;
                    // Breaking here stops the search for this type, so any spots not yet checked
                    // wait for a later pass.
                    break;
                }
                _reachChecksLeft--;

                Vector3 target = spot;
                // A failed reach marks the spot as suspect with UnreachableSpots and counts it as
                // pending, so it is looked at again later instead of being dropped for good.
                if (!Navigator.CanReach(_ => target))
                {
                    UnreachableSpots.Suspect(spot);
                    _pendingChecks++;
                    continue;
                }

                picked.Add(spot);
                // Stops once max spots are chosen; BeginRound asks for one, StartBatch asks for up
                // to its batch size.
                if (picked.Count >= max) break;
            }
            return picked;
        }

        // What takes up room near home: plants set this round, standing plants, and
        // ripe crops on tilled soil.
        private OccupiedGrid OccupiedSpots()
        {
            // Things up to 5 beyond the job radius count as well, so plants just outside the area
            // still crowd spots near its edge.
            float limit = WorkerConfig.JobRadius.Value + 5f;
            _occupied.Clear();
            foreach (var planted in _plantedSpots) _occupied.Add(planted);
            foreach (var plant in Scene.Plants.All)
            {
                if (!SceneObjects<Plant>.IsLive(plant)) continue;
                if (Utils.DistanceXZ(plant.transform.position, Home) > limit) continue;
                _occupied.Add(new Occupied { Position = plant.transform.position, Radius = plant.m_growRadius });
            }
            foreach (var ripe in Scene.Pickables.All)
            {
                if (!SceneObjects<Pickable>.IsLive(ripe)) continue;
                if (Utils.DistanceXZ(ripe.transform.position, Home) > limit) continue;
                // A ripe crop is marked only where it stands on tilled soil.
                Heightmap heightmap;
                if (!IsCultivatedSpot(ripe.transform.position, out heightmap)) continue;
                // Ripe crops take up only their own point, with radius zero, while plants use
                // their grow radius.
                _occupied.Add(new Occupied { Position = ripe.transform.position, Radius = 0f });
            }
            return _occupied;
        }

        // Keeps the survey going on ticks outside a round's work.
        protected override void BackgroundWork(float dt)
        {
            // Continues the tilled-soil survey so it can become ready for BeginRound.
            _survey.Continue();
        }

        private PlantType ChooseType(string family)
        {
            // When a family lists several seed or raw types, the last one listed of each kind that
            // has not failed is used.
            PlantType seedType = null;
            PlantType rawType = null;
            foreach (var type in PlantCatalogue.Crops)
            {
                if (type.Family != family || _failedTypes.Contains(type)) continue;
                if (type.Raw) rawType = type;
                else seedType = type;
            }

            int seedSupply = seedType != null ? Supply(seedType.RequiredShared) : 0;
            int rawSupply = rawType != null ? Supply(rawType.RequiredShared) : 0;
            // Seeds must exceed the reserve, raw food needs one stack, and the fallback needs one
            // seed stack. For example, with a reserve of 5, six seeds choose seeds; with five
            // seeds of amount 1 and no raw food, the reserve test fails, raw food is not
            // affordable, and the one-stack test picks seeds after all.
            bool seedAffordable = seedType != null && seedSupply > WorkerConfig.SeedReserve.Value;
            bool rawAffordable = rawType != null && rawSupply >= rawType.Amount;
            bool seedOneStack = seedType != null && seedSupply >= seedType.Amount;

            // Seeds first while there are more than the reserve, then raw food, then
            // whatever seeds are left.
            if (seedAffordable) return seedType;
            if (rawAffordable) return rawType;
            if (seedOneStack) return seedType;
            return null;
        }

        protected override bool BeginRound()
        {
            // Resets per-round state; _ours is left as it is so items gathered earlier can still
            // be delivered.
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
            _looseTarget = null;
            _looseFailed.Clear();
            _loosePlanted.Clear();
            // With no crops in the catalogue there is nothing to do at all.
            if (!PlantCatalogue.Crops.Any())
            {
                IdleNote = "$dw_status_no_crops";
                return false;
            }

            // Refreshes the survey around home when stale, using the job radius and a wider task
            // radius.
            _survey.RefreshIfStale(Home, WorkerConfig.JobRadius.Value,
                WorkerConfig.JobRadius.Value + TaskRadiusTolerance, 0f);
            // Until the survey is ready no spot can be judged, so the round is retried after one
            // second.
            if (!_survey.Ready)
            {
                IdleNote = "$dw_status_looking_over_fields";
                RetrySoon(1f);
                return false;
            }

            bool waiting = false;
            // Cheap checks come first; a planting probe with path checks runs only when there is
            // nothing to harvest, carry or gather.
            bool work = RipeCrops().Count > 0 || CarryingOther() || CarryingSeeds() || LooseItems().Count > 0;
            if (!work)
            {
                ResetReachChecks();
                // Families with the fewest plants are tried first.
                foreach (var family in OrderedFamilies(CountFamilies()))
                {
                    PlantType type = ChooseType(family);
                    if (type == null)
                    {
                        _noSupply = true;
                        continue;
                    }
                    // A single spot: looking at more would run several path checks
                    // before fetching a single seed.
                    var spots = FindSpots(type, 1);
                    waiting = waiting || spots.Count > 0;
                    if (spots.Count > 0)
                    {
                        work = true;
                        break;
                    }
                    _noSpots = true;
                }
            }

            if (!work)
            {
                // A round that finds nothing reports no count in the idle status.
                _handledLastRound = 0;
                // Reach checks still pending: try again soon.
                if (_pendingChecks > 0) RetrySoon(15f);
                IdleNote = NothingToDoNote();
                return false;
            }

            // The tool is equipped once, before the first Plan step of the round.
            Equipment.EquipTool();
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Farmer round started");
            return true;
        }

        // Why a round found nothing to do.
        private string NothingToDoNote()
        {
            // When seeds are missing for some families and spots for others, no single note is
            // shown.
            if (_noSupply && _noSpots) return null;
            if (_noSupply) return "$dw_status_waiting_for_seeds";
            if (_noSpots) return "$dw_status_no_tilled_soil";
            return null;
        }

        // Worst stocked family first.
        private static List<string> OrderedFamilies(Dictionary<string, int> counts)
        {
            var names = new List<string>(counts.Keys);
            // Ascending by count, so the family with the fewest plants comes first; List.Sort is
            // unstable, so the order of tied families is not fixed.
            names.Sort((a, b) => counts[a].CompareTo(counts[b]));
            return names;
        }

        protected override bool RunTask(float dt)
        {
            // Each tick runs only the current phase; returning false stops the task.
            switch (_phase)
            {
                case Phase.Plan: return Plan();
                case Phase.Fetch: return Fetch(dt);
                case Phase.Walk: return Walk(dt);
                case Phase.Plant: return PlantNow(dt);
                case Phase.Harvest: return HarvestNow(dt);
                case Phase.Collect: return Collect(dt);
                case Phase.Deposit: return Deposit(dt);
                case Phase.Gather: return Gather(dt);
                default: return false;
            }
        }

        private static string RipeName(Pickable ripe)
        {
            // Uses the item the pickable drops, or else its prefab name without the "Pickable_"
            // prefix.
            var drop = ripe.m_itemPrefab != null ? ripe.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (drop != null) return drop.m_itemData.m_shared.m_name;
            return Utils.GetPrefabName(ripe.gameObject).Replace("Pickable_", "");
        }

        /// <summary>
        /// Logs the reason, shows it as the idle note and ends the round unfinished; returns false
        /// so RunTask stops.
        /// </summary>
        private bool Abort(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo("Farmer stopping: " + Text.Show(reason));
            IdleNote = reason;
            EndRound(false);
            return false;
        }

        private bool Plan()
        {
            // Priorities in order: deposit when the inventory is nearly full, continue the batch,
            // gather loose items, harvest the nearest ripe crop, start a new batch, deposit
            // leftovers, and end the round.
            if ((CarryingOther() || CarryingSeeds()) &&
                Logistics.Carried.GetEmptySlots() <= FullSlots)
            {
                return StartDeposit();
            }

            // The batch is continued only while at least one stack of its item is carried, for
            // example two seeds when the amount is two.
            if (_batchSpots.Count > 0 && _batchType != null && Logistics.Carried.CountItems(_batchType.RequiredShared) >= _batchType.Amount)
            {
                return BeginWalk(_batchSpots[0], Text.Of("$dw_status_walking_to_plant", _batchType.Piece.m_name), Phase.Plant);
            }
            // Leftover spots are dropped once the batch cannot go on, so StartBatch plans afresh.
            _batchSpots.Clear();

            var loose = NearestLooseItem();
            if (loose != null)
            {
                _looseTarget = loose;
                Vector3 item = loose.transform.position;
                // When no path can begin, the item is marked as failed and Plan returns true, so
                // the next tick tries the next option.
                if (Navigator.Begin("loose items", _ => item, true))
                {
                    _phase = Phase.Walk;
                    _nextAfterWalk = Phase.Gather;
                    SetStatus("$dw_status_tidying_field");
                }
                else
                {
                    _looseFailed.Add(loose);
                    _looseTarget = null;
                }
                return true;
            }

            Pickable ripe = NearestRipe();
            if (ripe != null)
            {
                _harvest = ripe;
                Pickable target = ripe;
                // The walk aims at the closest point on the pickable's colliders as seen from the
                // current position, not at its centre.
                if (Navigator.Begin(ripe.name, from => WorkerNavigator.ClosestPointOnColliders(target.gameObject, from), true))
                {
                    _phase = Phase.Walk;
                    _nextAfterWalk = Phase.Harvest;
                    SetStatus(Text.Of("$dw_status_walking_to_ripe", RipeName(ripe)));
                }
                else
                {
                    // Remembered as failed so NearestRipe picks another crop on the next tick.
                    _failedPickables.Add(ripe);
                    _harvest = null;
                }
                return true;
            }

            // Only reached when nothing is loose or ripe.
            if (StartBatch()) return true;

            // Leftover harvest or seeds are stored before the round ends.
            if (CarryingOther() || CarryingSeeds()) return StartDeposit();

            // A round that did nothing explains why in its idle note.
            if (_planted + _harvested == 0) IdleNote = NothingToDoNote();
            EndRound(true);
            // Pending reach checks bring the next round forward to within 15 seconds.
            if (_pendingChecks > 0) StartNextRoundWithin(15f);
            return false;
        }

        private Pickable NearestRipe()
        {
            Pickable best = null;
            float bestDistance = float.MaxValue;
            foreach (var ripe in RipeCrops())
            {
                float d = Vector3.Distance(ripe.transform.position, transform.position);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = ripe;
                }
            }
            return best;
        }

        private bool StartBatch()
        {
            ResetReachChecks();
            // Iterates over a copy because types without stacks or spots are removed from the list
            // during the loop.
            foreach (var type in new List<PlantType>(_loosePlanted))
            {
                // Whole stacks carried; for example seven seeds with an amount of two give three
                // stacks, and at most that many spots, capped by the batch size, are sought.
                int stacks = Logistics.Carried.CountItems(type.RequiredShared) / type.Amount;
                var spots = stacks > 0 && !_failedTypes.Contains(type)
                    ? FindSpots(type, Math.Min(stacks, WorkerConfig.PlantsPerTrip.Value))
                    : new List<Vector3>();
                if (spots.Count == 0)
                {
                    _loosePlanted.Remove(type);
                    continue;
                }
                _batchType = type;
                _batchSpots.Clear();
                _batchSpots.AddRange(spots);
                // Phase stays at Plan, so the next tick begins walking to the first spot.
                _phase = Phase.Plan;
                return true;
            }

            foreach (var family in OrderedFamilies(CountFamilies()))
            {
                PlantType type = ChooseType(family);
                if (type == null)
                {
                    _noSupply = true;
                    continue;
                }
                var spots = FindSpots(type, WorkerConfig.PlantsPerTrip.Value);
                if (spots.Count == 0)
                {
                    _noSpots = true;
                    continue;
                }

                int supply = Supply(type.RequiredShared);
                // Spots that can be afforded from all supply: for example five spots, seven items
                // available and an amount of two give min(5, 3) = 3 spots.
                int affordable = Math.Min(spots.Count, supply / type.Amount);
                if (affordable <= 0) continue;

                _batchType = type;
                _batchSpots.Clear();
                _batchSpots.AddRange(spots.GetRange(0, affordable));
                // Marks the seed as the farmer's own, so leftovers go back later.
                _ours.Add(type.RequiredShared);

                // Only the shortfall is fetched: three spots of two need six, so with one carried,
                // five are fetched.
                int needed = affordable * type.Amount - Logistics.Carried.CountItems(type.RequiredShared);
                if (needed > 0)
                {
                    string shared = type.RequiredShared;
                    if (Logistics.BeginFetchAny(i => i.m_shared.m_name == shared, needed))
                    {
                        _phase = Phase.Fetch;
                        SetStatus(Text.Of("$dw_status_fetching_to_plant", shared));
                        return true;
                    }
                    DvergrWorkersPlugin.Log.LogInfo("Farmer fetch failed: " + Text.Show(Logistics.Reason));
                    // A failed fetch rules the type out for the round, and the next family is
                    // tried.
                    _failedTypes.Add(type);
                    _batchSpots.Clear();
                    continue;
                }

                // Everything needed is already carried, so Plan starts the walk on the next tick.
                _phase = Phase.Plan;
                return true;
            }
            return false;
        }

        private bool Fetch(float dt)
        {
            // Any result other than Moving returns to Plan, which checks the carried count itself
            // before continuing the batch.
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed:
                    DvergrWorkersPlugin.Log.LogInfo("Farmer fetch failed: " + Text.Show(Logistics.Reason));
                    if (_batchType != null) _failedTypes.Add(_batchType);
                    break;
            }
            _phase = Phase.Plan;
            return true;
        }

        private bool BeginWalk(Vector3 spot, string status, Phase next)
        {
            // When no path can begin, the first batch spot is dropped and Plan moves on to the
            // next spot.
            if (!Navigator.Begin("spot", _ => spot, true))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to a planting spot, skipping");
                if (_batchSpots.Count > 0) _batchSpots.RemoveAt(0);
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
            // The crop was picked or lost during the walk, so the trip is abandoned.
            if (_nextAfterWalk == Phase.Harvest && (_harvest == null || _harvest.m_picked))
            {
                _harvest = null;
                _phase = Phase.Plan;
                return true;
            }
            if (_nextAfterWalk == Phase.Gather && _looseTarget == null)
            {
                _phase = Phase.Plan;
                return true;
            }

            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    // Planting waits PlantTime seconds, and every other phase waits 0.2 seconds
                    // before its first action.
                    _timer = _nextAfterWalk == Phase.Plant ? PlantTime : 0.2f;
                    // Gather picks up around the loose item; the rest keep the last spot.
                    _collectPos = _nextAfterWalk == Phase.Gather ? _looseTarget.transform.position : _collectPos;
                    // Each arrival starts the scan count from zero.
                    _collectTries = 0;
                    _phase = _nextAfterWalk;
                    break;

                case NavResult.Failed:
                    // A failed walk marks only the target of the current trip; other failures fall
                    // through to planting spots.
                    if (_nextAfterWalk == Phase.Harvest && _harvest != null)
                    {
                        _failedPickables.Add(_harvest);
                        _harvest = null;
                    }
                    else if (_nextAfterWalk == Phase.Gather)
                    {
                        if (_looseTarget != null) _looseFailed.Add(_looseTarget);
                        _looseTarget = null;
                    }
                    else if (_batchSpots.Count > 0)
                    {
                        // The spot cannot be reached: park it and drop the batch
                        // spots close to it.
                        Vector3 failed = _batchSpots[0];
                        UnreachableSpots.Add(failed);
                        // Removes the failed spot itself and any batch spot within 4 on the ground
                        // plane; a spot 3 away goes, one 5 away stays.
                        _batchSpots.RemoveAll(s => Utils.DistanceXZ(s, failed) < 4f);
                    }
                    _phase = Phase.Plan;
                    break;
            }
            return true;
        }

        private bool PlantNow(float dt)
        {
            // Stands still while the timer runs and before placing the plant.
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0) return true;

            if (_batchSpots.Count == 0 || _batchType == null)
            {
                _phase = Phase.Plan;
                return true;
            }

            Vector3 spot = _batchSpots[0];
            _batchSpots.RemoveAt(0);
            PlantType type = _batchType;

            // A single carried stack must hold the full amount; the same item split over smaller
            // stacks is not combined.
            ItemDrop.ItemData seed = null;
            foreach (var item in Logistics.Carried.GetAllItems())
            {
                if (item.m_shared.m_name == type.RequiredShared && item.m_stack >= type.Amount)
                {
                    seed = item;
                    break;
                }
            }

            Heightmap heightmap;
            // The spot is checked again at planting time, since the soil, biome or obstacles may
            // have changed during the walk. When any check fails, the spot has already been
            // removed and nothing is planted.
            if (seed != null && IsCultivatedSpot(spot, out heightmap) && PlantCatalogue.BiomeAllows(type, spot) &&
                !Physics.CheckSphere(spot + Vector3.up * 0.15f, type.Plant.m_growRadius + 0.2f, SpaceMask))
            {
                Logistics.Carried.RemoveItem(seed, type.Amount);
                Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                // The plant is spawned with a random turn around the vertical axis, and its place
                // effect is played.
                var created = Object.Instantiate(type.Prefab, spot, rotation);
                type.Piece.m_placeEffect.Create(spot, rotation, created.transform);
                Animation.PlaySwing();
                DvergrWorkersPlugin.Log.LogInfo("Farmer planted " + type.Prefab.name + " in " + Heightmap.FindBiome(spot)
                    + " (plant biomes " + type.Plant.m_biome + ", piece biomes " + type.Piece.m_onlyInBiome + ")");
                _planted++;
                // Recording the spot and family keeps later FindSpots and CountFamilies calls
                // aware of this plant.
                _plantedSpots.Add(new Occupied { Position = spot, Radius = type.Plant.m_growRadius });
                int seen;
                _plantedByFamily[type.Family] = _plantedByFamily.TryGetValue(type.Family, out seen) ? seen + 1 : 1;
                SetStatus(Text.Of("$dw_status_planting", type.Piece.m_name));
            }

            _phase = Phase.Plan;
            return true;
        }

        private bool HarvestNow(float dt)
        {
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0) return true;

            // The crop may have been picked while the timer ran.
            if (_harvest == null || _harvest.m_picked)
            {
                _harvest = null;
                _phase = Phase.Plan;
                return true;
            }

            // The drop is looked for around the pickable harvested just now.
            _collectPos = _harvest.transform.position;
            // Claims network ownership before interacting, then harvests with the farmer's
            // humanoid.
            _harvest.m_nview.ClaimOwnership();
            _harvest.Interact(Humanoid, false, false);
            _harvested++;
            Animation.PlaySwing();
            _harvest = null;
            _collectTries = 0;
            // The drop needs time to appear, so Collect waits before its first scan.
            _timer = HarvestWait;
            _phase = Phase.Collect;
            SetStatus("$dw_status_harvesting");
            return true;
        }

        // Waits for the harvested crop to drop, then picks it up.
        private bool Collect(float dt)
        {
            _timer -= dt;
            if (_timer > 0) return true;
            _timer = CollectInterval;

            ItemDrop drop = null;
            // Takes the first item drop in s_instances order within DropRadius of the harvest
            // point, which need not be the item that was just harvested.
            foreach (var item in ItemDrop.s_instances)
            {
                if (item == null || item.m_itemData == null) continue;
                if (Vector3.Distance(item.transform.position, _collectPos) < DropRadius)
                {
                    drop = item;
                    break;
                }
            }

            // Gives up at once when nothing is near, or after twelve scans without a pickup; a
            // pickup resets the count, so several nearby drops are collected one per scan.
            if (drop == null || ++_collectTries > MaxCollectTries)
            {
                _phase = Phase.Plan;
                return true;
            }
            drop.RequestOwn();
            string harvestedShared = drop.m_itemData.m_shared.m_name;
            if (Humanoid.Pickup(drop.gameObject, false, false))
            {
                // The picked-up name is recorded so the crop counts as ours and is delivered
                // later.
                _ours.Add(harvestedShared);
                _collectTries = 0;
                Animation.PlayPickup();
            }
            return true;
        }

        // Picks up the loose plantable items near where the walk ended.
        private bool Gather(float dt)
        {
            // Stands still and scans every CollectInterval seconds, like Collect.
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0) return true;
            _timer = CollectInterval;

            ItemDrop item = null;
            foreach (var loose in LooseItems())
            {
                if (Vector3.Distance(loose.transform.position, _collectPos) < GatherRadius)
                {
                    item = loose;
                    break;
                }
            }

            // An item still present after twelve failed scans is marked failed so Plan does not
            // walk to it again.
            if (item == null || ++_collectTries > MaxCollectTries)
            {
                if (item != null) _looseFailed.Add(item);
                _looseTarget = null;
                _phase = Phase.Plan;
                return true;
            }

            string shared = item.m_itemData.m_shared.m_name;
            // A positive count means something was taken; a gathered seed's crop is queued for
            // StartBatch to plant.
            int taken = GroundItems.Take(Humanoid, item);
            if (taken > 0)
            {
                var plant = SeedCrop(shared);
                _ours.Add(shared);
                if (plant != null && !_loosePlanted.Contains(plant)) _loosePlanted.Add(plant);
                _collectTries = 0;
                Animation.PlayPickup();
            }
            return true;
        }

        private bool StartDeposit()
        {
            // Harvest goes first, to the output chest, and a failure there aborts the round; seeds
            // follow, and a failure there ends the round as finished.
            if (CarryingOther())
            {
                if (!Logistics.BeginDeposit(
                    i => IsOurs(i) && !PlantCatalogue.IsSeedName(i.m_shared.m_name), ChestKind.Output))
                {
                    return Abort(Logistics.Reason);
                }

                _phase = Phase.Deposit;
                SetStatus("$dw_status_delivering_crops");
                return true;
            }

            if (CarryingSeeds())
            {
                // Seeds not planted go back to the input chest.
                if (!Logistics.BeginDeposit(
                    i => IsOurs(i) && PlantCatalogue.IsSeedName(i.m_shared.m_name), ChestKind.Input))
                {
                    EndRound(true);
                    return false;
                }

                _phase = Phase.Deposit;
                SetStatus("$dw_status_returning_seeds");
                return true;
            }

            // Nothing of ours is carried, so planning resumes.
            _phase = Phase.Plan;
            return true;
        }

        private bool Deposit(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed: return Abort(Logistics.Reason);
            }

            // A step that ends without moving anything is treated as a full output chest.
            if (Logistics.Transferred == 0) return Abort("$dw_reason_output_full");

            // Repeats until neither harvest nor seeds remain, after which StartDeposit returns to
            // Plan.
            return StartDeposit();
        }
    }
}
