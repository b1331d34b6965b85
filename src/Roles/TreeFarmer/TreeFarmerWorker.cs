/*
 * Plants tree saplings around the worker's home, one round at a time. RunTask hands each frame to
 * the handler for the current _phase. Plan is the hub that every other phase returns to. It
 * chooses between walking to a loose seed on the ground, a batch of spots for one sapling type,
 * returning carried seed to an input chest, or ending the round. BeginRound resets the per-round
 * state, refreshes the ground survey that BackgroundWork keeps advancing, and starts a round only
 * when AnythingToPlant finds work. Navigator reach checks made inside FindSpots are limited per
 * sweep by a budget that ResetReachChecks refills before each sweep.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using DvergrWorkers.Roles.Farmer;
using HarmonyLib;
using UnityEngine;

namespace DvergrWorkers.Roles.TreeFarmer
{
    /// <summary>
    /// Works as a state machine driven by WorkerBrain through BeginRound, RunTask and EndRound;
    /// each phase handler sets _phase to the next step and returns whether the task goes on.
    /// </summary>
    public class TreeFarmerWorker : WorkerBrain
    {
        internal override WorkerRole Role => WorkerRoles.TreeFarmer;

        // Near its home the tree farmer plants saplings like the field farmer, leaving each
        // tree the room its grow radius asks for.

        private enum Phase { Plan, Fetch, Walk, Plant, Return, Gather }

        // What this round will plant: trees of one family at a time, the family with the
        // fewest trees first.
        private readonly List<Vector3> _batchSpots = new List<Vector3>();
        /// <summary>
        /// Sapling types whose seed fetch failed this round; ChooseType, NearestLooseSeed and
        /// StartBatch skip them until BeginRound clears the set.
        /// </summary>
        private readonly HashSet<PlantType> _failedTypes = new HashSet<PlantType>();
        /// <summary>
        /// Types already logged as wrong-biome, so FindSpots writes that log line at most once per
        /// type per round.
        /// </summary>
        private readonly HashSet<PlantType> _loggedBiome = new HashSet<PlantType>();
        /// <summary>
        /// Current step, read by RunTask every frame.
        /// </summary>
        private Phase _phase;
        /// <summary>
        /// The type whose seed the spots in _batchSpots are meant for; Plan keeps walking to those
        /// spots only while enough of this seed is carried for one more sapling.
        /// </summary>
        private PlantType _batchType;
        /// <summary>
        /// Countdown shared by the Plant and Gather phases; Walk sets it on arrival.
        /// </summary>
        private float _timer;
        /// <summary>
        /// Seconds the worker stands at a spot before the sapling is placed.
        /// </summary>
        private const float PlantTime = 0.6f;

        // Reach checks in one sweep are limited in number and in path time, so a sweep over
        // many candidates cannot freeze the game.
        private const int MaxReachChecks = 30;
        /// <summary>
        /// Reach checks still allowed in the current sweep, spent one per Navigator.CanReach call
        /// in FindSpots.
        /// </summary>
        private int _reachChecksLeft;
        private const double MaxReachMilliseconds = 8.0;
        /// <summary>
        /// Path time already spent when the sweep began, so ReachCheckAllowed can measure only the
        /// time this sweep has added.
        /// </summary>
        private double _reachPathsAtStart;

        /// <summary>
        /// Must run before each sweep of FindSpots; otherwise a budget spent in an earlier sweep
        /// would make FindSpots stop at its first unchecked spot.
        /// </summary>
        private void ResetReachChecks()
        {
            _reachChecksLeft = MaxReachChecks;
            _reachPathsAtStart = WorkerPaths.Milliseconds;
        }

        /// <summary>
        /// Both limits must hold. For example, with a start of 120.0 ms, a running total of 127.9
        /// ms still allows a check, while 128.0 ms does not, however many checks are left.
        /// </summary>
        private bool ReachCheckAllowed()
        {
            return _reachChecksLeft > 0
                   && WorkerPaths.Milliseconds - _reachPathsAtStart < MaxReachMilliseconds;
        }
        /// <summary>
        /// Saplings planted this round, per family, added to CountFamilies' totals so each new
        /// sapling counts towards its family once.
        /// </summary>
        private readonly Dictionary<string, int> _plantedByFamily = new Dictionary<string, int>();
        /// <summary>
        /// Position and room of each sapling planted this round. OccupiedSpots adds them to the
        /// grid, and CountFamilies uses them to avoid counting those saplings a second time.
        /// </summary>
        private readonly List<Occupied> _plantedSpots = new List<Occupied>();
        /// <summary>
        /// Ground spots around home. BeginRound refreshes it and BackgroundWork advances it, and
        /// rounds start only once it reports Ready.
        /// </summary>
        private readonly GroundSurvey _survey = new GroundSurvey();
        /// <summary>
        /// One grid reused by every OccupiedSpots call, which clears and refills it.
        /// </summary>
        private readonly OccupiedGrid _occupied = new OccupiedGrid();
        private readonly List<TreeBase> _nearbyTrees = new List<TreeBase>();
        private readonly List<Plant> _nearbyPlants = new List<Plant>();
        /// <summary>
        /// Frame of the last ScanScene; -1 forces a scan on the first call.
        /// </summary>
        private int _sceneScanFrame = -1;
        /// <summary>
        /// Saplings planted this round; OnRoundEnded copies it to _plantedLastRound for the idle
        /// status.
        /// </summary>
        private int _planted;
        private int _plantedLastRound;
        /// <summary>
        /// The flags below record why a sweep found nothing, and NothingToDoNote reads them.
        /// </summary>
        private bool _noSupply;
        private bool _noSpots;
        /// <summary>
        /// Spots whose reachability is still pending, was suspected, or was skipped by the budget;
        /// a positive count schedules a retry 15 s later.
        /// </summary>
        private int _pendingChecks;
        private bool _full;
        /// <summary>
        /// Extra gap added to the grow radius. With a grow radius of 2, batch spots stay at least 2
        /// × 2 + 1 = 5 m apart.
        /// </summary>
        private const float TreeSpacingMargin = 1f;
        /// <summary>
        /// Room assumed for a tree the catalogue does not map to a tree type.
        /// </summary>
        private const float DefaultTreeRoom = 2f;

        // Seeds left lying around are picked up and planted near where they lay.
        private readonly List<System.ValueTuple<PlantType, Vector3>> _loosePlanted
            = new List<System.ValueTuple<PlantType, Vector3>>();
        /// <summary>
        /// Drops given up on this round, through no fitting spot, a failed walk, or pickups that
        /// kept failing.
        /// </summary>
        private readonly HashSet<ItemDrop> _looseFailed = new HashSet<ItemDrop>();
        /// <summary>
        /// The drop being walked to or picked up, with the type NearestLooseSeed matched it to in
        /// _looseType.
        /// </summary>
        private ItemDrop _looseSeed;
        private PlantType _looseType;
        /// <summary>
        /// Pickup attempts run every GatherInterval seconds, up to MaxGatherTries times, which is
        /// about 3.6 s in total.
        /// </summary>
        private int _gatherTries;
        private const float GatherInterval = 0.3f;
        private const int MaxGatherTries = 12;

        // Whether the current walk goes to a loose seed rather than to a planting spot.
        private bool _walkingToSeed;

        /// <summary>
        /// Reports last round's count when it planted anything; otherwise the plain idle key.
        /// </summary>
        protected override string IdleStatus()
        {
            return _plantedLastRound > 0
                ? Text.Of("$dw_status_idle_planted_trees", _plantedLastRound)
                : "$dw_status_idle";
        }

        /// <summary>
        /// Drops any unplanted batch so the next round plans afresh, and keeps this round's count
        /// for IdleStatus.
        /// </summary>
        protected override void OnRoundEnded(bool finished)
        {
            _batchSpots.Clear();
            _plantedLastRound = _planted;
        }

        /// <summary>
        /// Accepts every tree seed by shared name, whichever family it grows.
        /// </summary>
        internal override bool WantsItem(string sharedName)
        {
            return PlantCatalogue.TreeSeedNames.Contains(sharedName);
        }

        /// <summary>How many of a seed are available, in the inventory and within reach.</summary>
        private int Supply(string sharedName)
        {
            // Counts seed carried plus seed the logistics can reach. For example, 2 carried and 5
            // in reach give 7.
            return Logistics.Carried.CountItems(sharedName) + Logistics.AvailableTo(sharedName);
        }

        /// <summary>
        /// Any tree seed in the inventory counts, even one no current batch needs; Plan and
        /// AnythingToPlant use this to decide whether seed must go back to a chest.
        /// </summary>
        private bool CarryingSeeds()
        {
            HashSet<string> seeds = PlantCatalogue.TreeSeedNames;
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
            {
                if (seeds.Contains(item.m_shared.m_name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Trees already grown or planted, counted per family.</summary>
        private Dictionary<string, int> CountFamilies(out int total)
        {
            // Every catalogued family starts at zero, so a family with no trees still appears and
            // sorts first.
            var counts = new Dictionary<string, int>();
            foreach (PlantType type in PlantCatalogue.Trees)
            {
                counts[type.Family] = 0;
            }

            total = 0;
            ScanScene();
            foreach (TreeBase tree in _nearbyTrees)
            {
                if (!InJobArea(tree.transform.position))
                {
                    continue;
                }

                // The total counts every tree in the job area, including ones with no catalogue
                // type, while family counts include only catalogued trees; the total can therefore
                // exceed the sum of the families.
                total++;
                PlantType type = PlantCatalogue.Of(tree.gameObject);
                if (type != null && type.IsTree)
                {
                    counts[type.Family]++;
                }
            }

            foreach (Plant plant in _nearbyPlants)
            {
                if (!InJobArea(plant.transform.position))
                {
                    continue;
                }

                PlantType type = PlantCatalogue.Of(plant.gameObject);
                if (type == null || !type.IsTree)
                {
                    continue;
                }

                total++;
                // A sapling planted this round is counted from _plantedByFamily below.
                if (!_plantedSpots.Exists(spot => Utils.DistanceXZ(spot.Position, plant.transform.position) < 0.1f))
                {
                    counts[type.Family]++;
                }
            }

            foreach (KeyValuePair<string, int> pair in _plantedByFamily)
            {
                // Families missing from the catalogue are ignored.
                if (counts.ContainsKey(pair.Key))
                {
                    counts[pair.Key] += pair.Value;
                }
            }

            return counts;
        }

        /// <summary>
        /// Sorts by ascending count. For example, {A:3, B:0, C:1} gives B, C, A. Ties keep no fixed
        /// order.
        /// </summary>
        private static List<string> OrderedFamilies(Dictionary<string, int> counts)
        {
            List<string> families = counts.Keys.ToList();
            families.Sort((a, b) => counts[a].CompareTo(counts[b]));
            return families;
        }

        /// <summary>The sapling of a family to plant, if supply allows at least one of it.</summary>
        private PlantType ChooseType(string family)
        {
            // Takes the first type in catalogue order that belongs to the family, has not failed,
            // and has enough seed for at least one sapling. With Amount 2 and a supply of 1, the
            // type is skipped.
            foreach (PlantType type in PlantCatalogue.Trees)
            {
                if (type.Family == family && !_failedTypes.Contains(type) && Supply(type.RequiredShared) >= type.Amount)
                {
                    return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Spots for a sapling near the workplace: standing ground, the right biome, room for it
        /// to grow, and space apart from where the forest is. Nearest first, and only spots the
        /// worker can reach.
        /// </summary>
        private List<Vector3> FindSpots(PlantType type, int max, Vector3? nearestTo = null)
        {
            // The wrongBiome count is filled by Fits and only decides whether the biome message
            // below is logged.
            int wrongBiome = 0;
            float room = Room(type);
            OccupiedGrid occupied = OccupiedSpots();

            var fits = new List<Vector3>();
            foreach (GroundSurvey.Spot spot in _survey.Spots)
            {
                // Seed from the ground is planted only within the loose-seed radius of where it lay.
                if (nearestTo.HasValue && Utils.DistanceXZ(spot.Position, nearestTo.Value) > WorkerConfig.TreeLooseSeedRadius.Value)
                {
                    continue;
                }

                // Filtering runs against the survey, the biome and the occupied grid, before any
                // reach check.
                if (Fits(type, spot, occupied, room, ref wrongBiome))
                {
                    fits.Add(spot.Position);
                }
            }

            // Logs only when nothing fit, some spots failed on biome, and this type has not been
            // logged this round.
            if (fits.Count == 0 && wrongBiome > 0 && _loggedBiome.Add(type))
            {
                DvergrWorkersPlugin.Log.LogInfo("Tree farmer: " + type.Prefab.name + " cannot be planted here, wrong biome (" +
                                                Heightmap.FindBiome(Home) + " is not in plant biomes " +
                                                type.Plant.m_biome + ")");
            }

            Vector3 here = nearestTo ?? transform.position;
            // Candidates are ordered by 3D distance from the loose seed's position when given,
            // otherwise from the worker.
            fits.Sort((a, b) => Vector3.Distance(a, here).CompareTo(Vector3.Distance(b, here)));
            var chosen = new List<Vector3>();
            foreach (Vector3 spot in fits)
            {
                bool crowded = false;
                foreach (Vector3 picked in chosen)
                {
                    // Spacing between spots picked in this same call, because none of them is in
                    // the occupied grid yet.
                    if (Utils.DistanceXZ(picked, spot) < room * 2f + TreeSpacingMargin)
                    {
                        crowded = true;
                        break;
                    }
                }

                // StillClear re-checks the spot at pick time, since the survey may be older than
                // what now stands there.
                if (crowded || UnreachableSpots.IsKnown(spot) || !GroundSurvey.StillClear(spot, room))
                {
                    continue;
                }

                // A spot whose reach is already being checked is neither picked nor checked again;
                // counting it schedules a retry.
                if (UnreachableSpots.IsPending(spot))
                {
                    _pendingChecks++;
                    continue;
                }

                if (!ReachCheckAllowed())
                {
                    // The budget for reach checks is spent; the rest stay candidates for the
                    // next retry.
                    _pendingChecks++;
                    break;
                }

                // Each CanReach call uses one check from the sweep budget.
                _reachChecksLeft--;
                Vector3 target = spot;
                if (!Navigator.CanReach(_ => target))
                {
                    // An unreachable result marks the spot as suspect and counts it as pending.
                    UnreachableSpots.Suspect(spot);
                    _pendingChecks++;
                    continue;
                }

                chosen.Add(spot);
                // With max 1, as in AnythingToPlant, the first reachable spot ends the sweep.
                if (chosen.Count >= max)
                {
                    break;
                }
            }

            return chosen;
        }

        /// <summary>
        /// A grow radius below 0.5, such as 0, gives 0.5.
        /// </summary>
        private static float Room(PlantType type)
        {
            return Mathf.Max(type.Plant.m_growRadius, 0.5f);
        }

        /// <summary>
        /// Runs at most once per frame, however many callers ask. The radius is JobRadius plus 10
        /// around Home, so plants just outside the job area still reserve room in OccupiedSpots,
        /// while CountFamilies counts only those inside.
        /// </summary>
        private void ScanScene()
        {
            if (_sceneScanFrame == Time.frameCount)
            {
                return;
            }

            _sceneScanFrame = Time.frameCount;
            float range = WorkerConfig.JobRadius.Value + 10f;
            _nearbyTrees.Clear();
            foreach (TreeBase tree in Scene.Trees.All)
            {
                if (SceneObjects<TreeBase>.IsLive(tree) && Utils.DistanceXZ(tree.transform.position, Home) <= range)
                {
                    _nearbyTrees.Add(tree);
                }
            }

            _nearbyPlants.Clear();
            foreach (Plant plant in Scene.Plants.All)
            {
                if (SceneObjects<Plant>.IsLive(plant) && Utils.DistanceXZ(plant.transform.position, Home) <= range)
                {
                    _nearbyPlants.Add(plant);
                }
            }
        }

        /// <summary>Everything growing or just planted, with how much room it takes.</summary>
        private OccupiedGrid OccupiedSpots()
        {
            // Rebuilt from scratch on each call, so it reflects the latest scan and this round's
            // plantings.
            ScanScene();

            _occupied.Clear();
            foreach (Occupied spot in _plantedSpots)
            {
                _occupied.Add(spot);
            }

            foreach (Plant plant in _nearbyPlants)
            {
                if (plant)
                {
                    // Plants use their own grow radius as found, without the 0.5 floor that Room
                    // applies.
                    _occupied.Add(new Occupied { Position = plant.transform.position, Radius = plant.m_growRadius });
                }
            }

            foreach (TreeBase tree in _nearbyTrees)
            {
                if (!tree)
                {
                    continue;
                }

                PlantType type = PlantCatalogue.Of(tree.gameObject);
                // A tree the catalogue maps to a tree type takes that sapling's grow radius; any
                // other tree takes DefaultTreeRoom.
                float radius = type != null && type.IsTree ? type.Plant.m_growRadius : DefaultTreeRoom;
                _occupied.Add(new Occupied { Position = tree.transform.position, Radius = radius });
            }

            return _occupied;
        }

        /// <summary>Whether a sapling fits one surveyed spot. Counts spots in the wrong biome.</summary>
        private static bool Fits(PlantType type, GroundSurvey.Spot spot, OccupiedGrid occupied, float room,
                                 ref int wrongBiome)
        {
            // Biome is checked first so that wrong-biome spots are counted. Ground-only pieces
            // then need a dirt spot, and finally the grid must leave room plus margin free.
            if (!PlantCatalogue.BiomeAllows(type, spot.Biome))
            {
                wrongBiome++;
                return false;
            }

            return (!type.Piece.m_vegetationGroundOnly || spot.Dirt) && !occupied.Crowds(spot.Position, room, TreeSpacingMargin);
        }

        /// <summary>
        /// The closest sapling seed lying on the ground, with the tree it will become.
        /// Only seeds with a fitting spot near where they lie are counted.
        /// </summary>
        private bool NearestLooseSeed(out ItemDrop seed, out PlantType type)
        {
            seed = null;
            type = null;
            // With the setting off, loose seeds are ignored entirely, both as work in
            // AnythingToPlant and in Plan.
            if (!WorkerConfig.TreeFarmerPlantsLooseSeeds.Value)
            {
                return false;
            }

            HashSet<string> seeds = PlantCatalogue.TreeSeedNames;
            var candidates = new List<ItemDrop>();
            foreach (ItemDrop drop in GroundItems.Loose(item => seeds.Contains(item.m_shared.m_name)))
            {
                Vector3 pos = drop.transform.position;
                // Skips drops already given up on, drops outside the job area, and drops whose
                // position is known or pending as unreachable.
                if (!_looseFailed.Contains(drop) && InJobArea(pos)
                    && !UnreachableSpots.IsKnown(pos) && !UnreachableSpots.IsPending(pos))
                {
                    candidates.Add(drop);
                }
            }

            if (candidates.Count == 0)
            {
                return false;
            }

            Vector3 here = transform.position;
            // Nearest drop first, by 3D distance from the worker.
            candidates.Sort((a, b) => Vector3.Distance(a.transform.position, here)
                .CompareTo(Vector3.Distance(b.transform.position, here)));

            OccupiedGrid occupied = OccupiedSpots();
            foreach (ItemDrop drop in candidates)
            {
                // Takes the first catalogue type that grows from this seed, has not failed, and
                // has a fitting spot near the drop. A drop with no such type is added to
                // _looseFailed and not looked at again this round.
                foreach (PlantType t in PlantCatalogue.Trees)
                {
                    if (t.RequiredShared != drop.m_itemData.m_shared.m_name
                        || _failedTypes.Contains(t) || !HasSpotNear(t, drop.transform.position, occupied))
                    {
                        continue;
                    }

                    seed = drop;
                    type = t;
                    return true;
                }

                _looseFailed.Add(drop);
            }

            return false;
        }

        /// <summary>Whether a sapling fits at least one surveyed spot close to a point.</summary>
        private bool HasSpotNear(PlantType type, Vector3 centre, OccupiedGrid occupied)
        {
            // Unlike FindSpots, this check makes no reach check and ignores pending spots, so it
            // spends none of the budget; the biome count is discarded.
            float radius = WorkerConfig.TreeLooseSeedRadius.Value;
            float room = Room(type);
            var wrongBiome = 0;
            foreach (GroundSurvey.Spot spot in _survey.Spots)
            {
                if (Utils.DistanceXZ(spot.Position, centre) > radius || UnreachableSpots.IsKnown(spot.Position))
                {
                    continue;
                }

                if (Fits(type, spot, occupied, room, ref wrongBiome) && GroundSurvey.StillClear(spot.Position, room))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Advances the ground survey step by step between rounds and during them.
        /// </summary>
        protected override void BackgroundWork(float dt)
        {
            _survey.Continue();
        }

        protected override bool BeginRound()
        {
            // The reset must come before AnythingToPlant, which sets the flags and counts read
            // below.
            _planted = 0;
            _noSupply = false;
            _noSpots = false;
            _pendingChecks = 0;
            _full = false;
            _failedTypes.Clear();
            _loggedBiome.Clear();
            _plantedByFamily.Clear();
            _plantedSpots.Clear();
            _batchSpots.Clear();
            _batchType = null;
            _looseSeed = null;
            _walkingToSeed = false;
            _looseFailed.Clear();
            _loosePlanted.Clear();
            // Without any catalogued tree there is nothing to plant, and the survey is not
            // started.
            if (!PlantCatalogue.Trees.Any())
            {
                IdleNote = "$dw_status_no_saplings";
                return false;
            }

            // The survey covers JobRadius around Home, reaches TaskRadiusTolerance beyond it, and
            // keeps clear of buildings by the configured clearance.
            _survey.Refresh(Home, WorkerConfig.JobRadius.Value,
                WorkerConfig.JobRadius.Value + TaskRadiusTolerance, WorkerConfig.TreeBuildingClearance.Value);
            // An unfinished survey defers the round by 1 s rather than planning on partial ground.
            if (!_survey.Ready)
            {
                IdleNote = "$dw_status_looking_over_ground";
                RetrySoon(1f);
                return false;
            }

            if (!AnythingToPlant())
            {
                _plantedLastRound = 0;
                // Spots skipped for pending or suspected reach may become usable, so a retry is
                // scheduled 15 s later.
                if (_pendingChecks > 0)
                {
                    RetrySoon(15f);
                }

                IdleNote = NothingToDoNote();
                return false;
            }

            Equipment.EquipTool();
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Tree farmer round started");
            return true;
        }

        /// <summary>
        /// Whether there is anything at all to do, without walking to anything. Loose seeds
        /// count, and saplings only when their seed is at hand.
        /// </summary>
        private bool AnythingToPlant()
        {
            // Refills the reach budget for the FindSpots calls below.
            ResetReachChecks();
            Dictionary<string, int> counts = CountFamilies(out int total);
            // When the forest is full, carried seed alone is still a reason to run a round, which
            // then returns that seed.
            if (total >= WorkerConfig.MaxTrees.Value)
            {
                _full = true;
                return CarryingSeeds();
            }

            if (NearestLooseSeed(out _, out _))
            {
                return true;
            }

            // Stops at the first family with a reachable spot. Each family that fails sets
            // _noSupply or _noSpots for NothingToDoNote.
            foreach (string family in OrderedFamilies(counts))
            {
                PlantType type = ChooseType(family);
                if (type == null)
                {
                    _noSupply = true;
                    continue;
                }

                if (FindSpots(type, 1).Count > 0)
                {
                    return true;
                }

                _noSpots = true;
            }

            return CarryingSeeds();
        }

        private string NothingToDoNote()
        {
            // Full wins over everything else. With no supply and no spots both set, the result is
            // null. For example, no supply with spots available gives the waiting-for-seeds key.
            if (_full)
            {
                return "$dw_status_forest_full";
            }

            if (_noSupply)
            {
                return _noSpots ? null : "$dw_status_waiting_for_tree_seeds";
            }

            return _noSpots ? "$dw_status_no_tree_ground" : null;
        }

        /// <summary>
        /// Each phase handler returns whether the task goes on; Plan and Return return false once
        /// they have ended the round.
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
                case Phase.Return:
                    return Return(dt);
                case Phase.Gather:
                    return Gather(dt);
                default:
                    return false;
            }
        }

        private bool Plan()
        {
            // Continues a batch while spots remain and at least one sapling's worth of its seed is
            // carried.
            if (_batchSpots.Count > 0 && _batchType != null
                   && Logistics.Carried.CountItems(_batchType.RequiredShared) >= _batchType.Amount)
            {
                return BeginWalk(_batchSpots[0]);
            }

            // Spots left over once the seed ran out are dropped, and a new plan is made.
            _batchSpots.Clear();

            // Picking up loose seed comes before planting a batch.
            if (StartLooseSeed())
            {
                return true;
            }

            if (StartBatch())
            {
                return true;
            }

            // Nothing more to plant but seed is still carried, so it goes back to an input chest
            // before the round ends.
            if (CarryingSeeds())
            {
                return StartReturn();
            }

            if (_planted == 0)
            {
                IdleNote = NothingToDoNote();
            }

            EndRound(true);
            if (_pendingChecks > 0)
            {
                // Pending reach checks may free spots, so the next round is asked for within 15 s.
                StartNextRoundWithin(15f);
            }

            return false;
        }

        /// <summary>
        /// If a sapling seed is lying on the ground near the work place, walks to it to pick
        /// it up.
        /// </summary>
        private bool StartLooseSeed()
        {
            // When the forest is full, no seed is picked up.
            CountFamilies(out int total);
            if (total >= WorkerConfig.MaxTrees.Value)
            {
                return false;
            }

            // A drop the navigator cannot start towards is marked failed, so the next call returns
            // the next candidate; the loop ends once no candidate is left.
            while (NearestLooseSeed(out ItemDrop seed, out PlantType type))
            {
                Vector3 at = seed.transform.position;
                if (Navigator.Begin("loose seed", _ => at))
                {
                    _looseSeed = seed;
                    _looseType = type;
                    _walkingToSeed = true;
                    _phase = Phase.Walk;
                    SetStatus(Text.Of("$dw_status_picking_up_fallen", type.RequiredShared));
                    return true;
                }

                _looseFailed.Add(seed);
            }

            return false;
        }

        /// <summary>Picks the seed up where it was dropped, then goes back to planning.</summary>
        private bool Gather(float dt)
        {
            // Stands still and retries the pickup every GatherInterval seconds.
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0f)
            {
                return true;
            }

            _timer = GatherInterval;
            // The counter is incremented before the comparison. Starting at 0, tries 1 to 12
            // attempt a pickup and the 13th gives up and marks the drop failed.
            if (_looseSeed == null || ++_gatherTries > MaxGatherTries)
            {
                if (_looseSeed != null)
                {
                    _looseFailed.Add(_looseSeed);
                }

                _looseSeed = null;
                _phase = Phase.Plan;
                return true;
            }

            Vector3 at = _looseSeed.transform.position;
            // Asks for the whole stack; any positive result records the type and the place it lay,
            // so StartBatch plants near there.
            if (GroundItems.Take(Humanoid, _looseSeed, int.MaxValue) > 0)
            {
                _looseSeed = null;
                _loosePlanted.Add((_looseType, at));
                Animation.PlayPickup();
                _phase = Phase.Plan;
            }

            return true;
        }

        /// <summary>
        /// Picks what to plant, near the workplace. Seeds picked up from the ground go first,
        /// on spots ordered from where they lay. After that one family of tree is chosen at a
        /// time, the one with the fewest trees first, and as many saplings of it as supply and
        /// one trip allow, fetching the seeds still missing.
        /// </summary>
        private bool StartBatch()
        {
            ResetReachChecks();
            Dictionary<string, int> counts = CountFamilies(out int total);
            // Room left under the tree limit. For example, MaxTrees 50 and 47 trees leave 3.
            int room = WorkerConfig.MaxTrees.Value - total;
            if (room <= 0)
            {
                _full = true;
                return false;
            }

            // Iterates over a copy, because entries are removed inside the loop.
            foreach ((PlantType type, Vector3 at) in new List<System.ValueTuple<PlantType, Vector3>>(_loosePlanted))
            {
                // Whole saplings the carried seed allows. For example, 5 seeds with Amount 2 give
                // 2.
                int carried = Logistics.Carried.CountItems(type.RequiredShared) / type.Amount;
                List<Vector3> nearby = carried > 0 && !_failedTypes.Contains(type)
                    ? FindSpots(type, System.Math.Min(carried, room), at)
                    : new List<Vector3>();
                if (nearby.Count == 0)
                {
                    // An entry with no seed left or no nearby spot is dropped. An entry that
                    // yields spots stays and is tried again after its batch until its seed is used
                    // up.
                    _loosePlanted.Remove((type, at));
                    continue;
                }

                _batchType = type;
                _batchSpots.Clear();
                _batchSpots.AddRange(nearby);
                // The next Plan call walks to the first spot, since the seed is already carried.
                _phase = Phase.Plan;
                return true;
            }

            foreach (string family in OrderedFamilies(counts))
            {
                PlantType type = ChooseType(family);
                if (type == null)
                {
                    _noSupply = true;
                    continue;
                }

                // Asks for up to one trip's worth of spots, capped by the room left under the tree
                // limit.
                List<Vector3> all = FindSpots(type, System.Math.Min(WorkerConfig.TreesPerTrip.Value, room));
                if (all.Count == 0)
                {
                    _noSpots = true;
                    continue;
                }

                // Limits the batch by supply. For example, 4 spots with 3 seeds in supply and
                // Amount 1 give 3.
                int count = System.Math.Min(all.Count, Supply(type.RequiredShared) / type.Amount);
                if (count > 0)
                {
                    _batchType = type;
                    _batchSpots.Clear();
                    _batchSpots.AddRange(all.GetRange(0, count));

                    // Seed still to fetch. For example, 3 saplings × 1 seed with 1 carried leaves
                    // 2 missing.
                    int missing = count * type.Amount - Logistics.Carried.CountItems(type.RequiredShared);
                    if (missing <= 0)
                    {
                        _phase = Phase.Plan;
                        return true;
                    }

                    string shared = type.RequiredShared;
                    if (Logistics.BeginFetchAny(item => item.m_shared.m_name == shared, missing))
                    {
                        _phase = Phase.Fetch;
                        SetStatus("$dw_status_fetching_seeds");
                        return true;
                    }

                    // The type is marked failed and the loop moves on to the next family.
                    DvergrWorkersPlugin.Log.LogInfo("Tree farmer fetch failed: " + Text.Show(Logistics.Reason));
                    _failedTypes.Add(type);
                    _batchSpots.Clear();
                }
            }

            return false;
        }

        private bool Fetch(float dt)
        {
            // Moving continues the fetch. Failed marks the batch type as failed. Any other result
            // goes to Plan, which walks only if enough seed is now carried.
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving:
                    return true;
                case LogisticsResult.Failed:
                    DvergrWorkersPlugin.Log.LogInfo("Tree farmer fetch failed: " + Text.Show(Logistics.Reason));
                    if (_batchType != null)
                    {
                        _failedTypes.Add(_batchType);
                    }

                    break;
            }

            _phase = Phase.Plan;
            return true;
        }

        private bool BeginWalk(Vector3 spot)
        {
            // When navigation cannot start, only this spot is dropped, and Plan tries the next
            // one.
            if (!Navigator.Begin("planting spot", _ => spot))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to a planting spot, skipping");
                _batchSpots.RemoveAt(0);
                _phase = Phase.Plan;
                return true;
            }

            _phase = Phase.Walk;
            SetStatus(Text.Of("$dw_status_walking_to_plant", _batchType.Piece.m_name));
            return true;
        }

        private bool Walk(float dt)
        {
            // Taken before the flag is cleared below, so arrival and failure still know which walk
            // this was.
            bool toSeed = _walkingToSeed;
            // The seed reference was cleared while walking, so the walk is dropped.
            if (toSeed && _looseSeed == null)
            {
                _walkingToSeed = false;
                _phase = Phase.Plan;
                return true;
            }

            switch (Navigator.Step(dt))
            {
                case NavResult.InReach:
                case NavResult.CloseEnough:
                    // Waits 0.2 s before the first pickup try, or PlantTime before planting.
                    _timer = toSeed ? 0.2f : PlantTime;
                    _gatherTries = 0;
                    _walkingToSeed = false;
                    _phase = toSeed ? Phase.Gather : Phase.Plant;
                    break;
                case NavResult.Failed:
                    if (toSeed)
                    {
                        _looseFailed.Add(_looseSeed);
                        _looseSeed = null;
                        _walkingToSeed = false;
                    }
                    else if (_batchSpots.Count > 0)
                    {
                        // Only spots close to this one, so a bad walk cannot scrub them all.
                        Vector3 failed = _batchSpots[0];
                        UnreachableSpots.Add(failed);
                        // For example, batch spots 3 m from the failed one are removed, while
                        // those 5 m away are kept.
                        _batchSpots.RemoveAll(s => Utils.DistanceXZ(s, failed) < 4f);
                    }

                    _phase = Phase.Plan;
                    break;
            }

            return true;
        }

        private bool PlantNow(float dt)
        {
            // Stands still while the plant timer runs down.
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

            Vector3 at = _batchSpots[0];
            // The spot is removed before the checks below, so a spot that fails them is skipped
            // without planting.
            _batchSpots.RemoveAt(0);
            PlantType type = _batchType;

            // A stack holding enough seed for one sapling.
            ItemDrop.ItemData item = null;
            // Looks for a single stack that holds a whole sapling's worth; seed split across
            // smaller stacks does not count.
            foreach (ItemDrop.ItemData stack in Logistics.Carried.GetAllItems())
            {
                if (stack.m_shared.m_name == type.RequiredShared && stack.m_stack >= type.Amount)
                {
                    item = stack;
                    break;
                }
            }

            int obstacles = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");
            float room = Mathf.Max(type.Plant.m_growRadius, 0.5f);
            // Re-checks the biome and looks for solid objects within the room plus 0.3 m, centred
            // 0.2 m above the ground. A grow radius of 1 tests a radius of 1.3.
            if (item != null && PlantCatalogue.BiomeAllows(type, at)
                             && !Physics.CheckSphere(at + Vector3.up * 0.2f, room + 0.3f, obstacles))
            {
                Logistics.Carried.RemoveItem(item, type.Amount);

                // Each sapling gets a random rotation about the vertical axis.
                Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                GameObject planted = Object.Instantiate(type.Prefab, at, rotation);
                type.Piece.m_placeEffect.Create(at, rotation, planted.transform);
                Animation.PlaySwing();
                DvergrWorkersPlugin.Log.LogInfo(
                    "Tree farmer planted " + type.Prefab.name + " in " + Heightmap.FindBiome(at));
                _planted++;
                // Recording the spot makes later OccupiedSpots and CountFamilies calls this round
                // see the new sapling.
                _plantedSpots.Add(new Occupied { Position = at, Radius = room });
                _plantedByFamily[type.Family] = _plantedByFamily.TryGetValue(type.Family, out int made) ? made + 1 : 1;
                SetStatus(Text.Of("$dw_status_planting", type.Piece.m_name));
            }

            _phase = Phase.Plan;
            return true;
        }

        private bool StartReturn()
        {
            HashSet<string> seeds = PlantCatalogue.TreeSeedNames;
            // Deposits every tree seed into an input chest; if no deposit can begin, the round
            // ends with the seed still carried.
            if (!Logistics.BeginDeposit(item => seeds.Contains(item.m_shared.m_name), ChestKind.Input))
            {
                EndRound(true);
                return false;
            }

            _phase = Phase.Return;
            SetStatus("$dw_status_returning_seeds");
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
                    // After a finished deposit, another one is started while something moved and
                    // seed is still carried; a deposit that moved nothing ends the round, so the
                    // worker does not retry forever.
                    if (Logistics.Transferred > 0 && CarryingSeeds())
                    {
                        return StartReturn();
                    }

                    EndRound(true);
                    return false;
            }
        }
    }
}
