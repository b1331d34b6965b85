using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// The tree farmer. It fetches tree saplings from chests and plants them
    /// within the job area until the configured number of trees stands there;
    /// once that many stand it only brings unused saplings back to a chest.
    ///
    /// Any tree plant the worker knows how to grow counts as one of them,
    /// honouring its own spacing. The ground under each sapling is checked
    /// before an item is spent.
    /// </summary>
    public class TreeFarmerWorker : WorkerBrain
    {
        private enum Phase { Plan, Fetch, Walk, Plant, Return }

        private const float PlantTime = 0.6f;

        /// <summary>
        /// Plant spots to navigation-check at a time. Each check is a pathfind,
        /// so they are bounded rather than run for every candidate in the area.
        /// </summary>
        private const int MaxReachChecks = 30;

        /// <summary>
        /// Candidate plant spots are laid on a coarse grid.
        /// </summary>
        private const float GridStep = 2f;

        /// <summary>
        /// A spot for a new tree outside every existing tree's radius: enough
        /// that two of them are never planted adjacent.
        /// </summary>
        private const float TreeSpacingMargin = 1f;

        /// <summary>
        /// The spacing to assume for a tree whose type could not be identified.
        /// </summary>
        private const float DefaultTreeRoom = 2f;

        private const float MinWaterClearance = 0.5f;

        /// <summary>
        /// Spots within this distance of farmland are not planted.
        /// </summary>
        private const float FarmlandClearance = 2.5f;

        private readonly List<Vector3> _batchSpots = new List<Vector3>();
        private readonly HashSet<PlantType> _failedTypes = new HashSet<PlantType>();
        /// <summary>
        /// Types already reported as outside their biome, one line per type per
        /// round rather than one every time such a type is skipped.
        /// </summary>
        private readonly HashSet<PlantType> _loggedBiome = new HashSet<PlantType>();
        private Phase _phase;
        /// <summary>
        /// The type this trip is for. Every spot planted until the batch is
        /// done uses this type.
        /// </summary>
        private PlantType _batchType;
        private float _timer;
        private int _planted;
        /// <summary>Trees planted this round per family, added to the count
        /// because trees in unloaded zones are not found by a search.</summary>
        private readonly Dictionary<string, int> _plantedByFamily = new Dictionary<string, int>();
        /// <summary>The planting spot of each tree placed this round, so
        /// planning another one away from them does not rely on the tree being
        /// loaded.</summary>
        private readonly List<Occupied> _plantedSpots = new List<Occupied>();
        private int _plantedLastRound;
        private bool _noSupply;
        private bool _noSpots;
        private int _pendingChecks;
        private bool _full;

        internal override WorkerRole Role => WorkerRoles.TreeFarmer;

        protected override string IdleStatus() =>
            _plantedLastRound > 0
                ? "Idle (planted " + _plantedLastRound + " trees last round)"
                : "Idle";

        protected override void OnRoundEnded(bool finished)
        {
            _batchSpots.Clear();
            // Taken at round end, since BeginRound resets _planted to zero.
            _plantedLastRound = _planted;
        }

        internal override bool WantsItem(string sharedName) =>
            PlantCatalogue.TreeSeedNames.Contains(sharedName);

        private int Supply(string sharedName) =>
            Logistics.Carried.CountItems(sharedName, -1) + Logistics.AvailableTo(sharedName);

        private bool CarryingSeeds()
        {
            var names = PlantCatalogue.TreeSeedNames;
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
                if (names.Contains(item.m_shared.m_name))
                    return true;
            return false;
        }

        /// <summary>
        /// How many trees already stand in the job area, by family. Counted from
        /// the trees and Plant components in range, so a tree the player plants
        /// stays in the count, and a sapling counts too so the same tree is not
        /// planted twice.
        /// </summary>
        private Dictionary<string, int> CountFamilies(out int total)
        {
            var families = new Dictionary<string, int>();
            foreach (PlantType t in PlantCatalogue.Trees)
                families[t.Family] = 0;

            total = 0;

            // Full trees.
            foreach (var tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                if (tree == null || !tree.gameObject.activeInHierarchy) continue;
                if (!InJobArea(tree.transform.position)) continue;
                total++;
                PlantType type = PlantCatalogue.Of(tree.gameObject);
                if (type != null && type.IsTree)
                    families[type.Family]++;
            }

            // Saplings.
            foreach (var plant in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                // Only plants the catalogue knows as trees count. Other crops in the area are left
                // out of both the total and the families.
                if (plant == null || !InJobArea(plant.transform.position)) continue;
                PlantType type = PlantCatalogue.Of(plant.gameObject);
                if (type == null || !type.IsTree) continue;
                total++;
                // A sapling planted this round is counted from _plantedByFamily below.
                if (!_plantedSpots.Exists(o => Utils.DistanceXZ(o.Position, plant.transform.position) < 0.1f))
                    families[type.Family]++;
            }

            // Whatever the worker has planted this round. `FindObjectsByType`
            // looks only at loaded objects, so a tree planted in a zone the
            // player has walked away from would not be found by it.
            foreach (KeyValuePair<string, int> count in _plantedByFamily)
                if (families.ContainsKey(count.Key))
                    families[count.Key] += count.Value;

            return families;
        }

        /// <summary>
        /// Families in the order to consider them: fewest trees first, so the
        /// forest grows evenly rather than one kind at a time.
        /// </summary>
        private static List<string> OrderedFamilies(Dictionary<string, int> counts)
        {
            var families = new List<string>(counts.Keys);
            // Ties keep no set order, since List.Sort is not stable.
            families.Sort((a, b) => counts[a].CompareTo(counts[b]));
            return families;
        }

        private PlantType ChooseType(string family)
        {
            // Catalogue order within the family, so the preferred variant is used
            // while it is available and plainer ones are the fallback while seeds
            // for it have run out. A type already shown to fail is passed over for
            // this round.
            foreach (PlantType t in PlantCatalogue.Trees)
                if (t.Family == family && !_failedTypes.Contains(t) && Supply(t.RequiredShared) >= t.Amount)
                    return t;
            return null;
        }

        /// <summary>
        /// Up to <paramref name="max"/> reachable spots where a new tree can
        /// stand, nearest first, kept apart from one another.
        /// </summary>
        private List<Vector3> FindSpots(PlantType type, int max)
        {
            // Terrain, rock and everything built.
            int groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                               "piece", "piece_nonsolid");
            // The same, minus vegetation, for checking there is nothing overhead:
            // a canopy above the ground means the sapling has no room to grow.
            int overheadMask = LayerMask.GetMask("Default", "static_solid", "piece");
            int buildMask = LayerMask.GetMask("piece", "piece_nonsolid");
            int terrainMask = LayerMask.GetMask("terrain");

            float radius = WorkerConfig.JobRadius.Value;
            // A grow radius below 0.5 is raised to 0.5, so a plant with no spacing still keeps
            // some room.
            float room = Mathf.Max(type.Plant.m_growRadius, 0.5f);
            float build = WorkerConfig.TreeBuildingClearance.Value;
            int outsideBiome = 0;

            var occupied = new List<Occupied>(_plantedSpots);
            foreach (var p in Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
            {
                // Search area is the job radius plus room for the largest default spacing and a
                // buffer. Plants just outside the area can still crowd a spot on its edge.
                if (p == null || Utils.DistanceXZ(p.transform.position, Home) > radius + DefaultTreeRoom + 8f) continue;
                // Starts from this round's own plantings, so spots in unloaded zones still count
                // as taken.
                occupied.Add(new Occupied { Position = p.transform.position, Radius = p.m_growRadius });
            }
            // Existing trees occupy ground too, at their own prefab's spacing,
            // so a new tree is not planted on top of or right next to one.
            foreach (var tree in Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None))
            {
                if (tree == null || !tree.gameObject.activeInHierarchy) continue;
                if (Utils.DistanceXZ(tree.transform.position, Home) > radius + DefaultTreeRoom + 8f) continue;
                PlantType t = PlantCatalogue.Of(tree.gameObject);
                float spacing = t != null && t.IsTree ? t.Plant.m_growRadius : DefaultTreeRoom;
                occupied.Add(new Occupied { Position = tree.transform.position, Radius = spacing });
            }

            var candidates = new List<Vector3>();
            for (float dx = -radius; dx <= radius; dx += GridStep)
            for (float dz = -radius; dz <= radius; dz += GridStep)
            {
                // Each grid point is jittered by up to 0.6 in x and z, so rows of trees do not
                // line up and repeat calls try slightly different ground.
                var p = new Vector3(Home.x + dx + UnityEngine.Random.Range(-0.6f, 0.6f),
                                    0f,
                                    Home.z + dz + UnityEngine.Random.Range(-0.6f, 0.6f));
                if (!InJobArea(p)) continue;

                // Height starts at 0 and is filled from the ground. A spot with no loaded
                // heightmap is skipped, since nothing about its ground can be checked.
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                Heightmap heightmap = Heightmap.FindHeightmap(p);
                if (heightmap == null) continue;

                // Above the water, in a biome the tree grows in and, where the
                // piece demands it, on vegetation ground.
                if (p.y <= ZoneSystem.instance.m_waterLevel + MinWaterClearance) continue;
                if (!PlantCatalogue.BiomeAllows(type, p)) { outsideBiome++; continue; }
                if (type.Piece.m_vegetationGroundOnly && !HasDirt(heightmap, p)) continue;

                if (NearFarmland(p)) continue;
                if (Physics.CheckSphere(p, build, buildMask)) continue;
                if (!FlatEnough(p, terrainMask)) continue;

                // Nothing solid at ground level and nothing growing overhead, so
                // the trunk and canopy have room.
                if (Physics.CheckSphere(p + Vector3.up * 0.2f, room + 0.3f, groundMask)) continue;
                // Checks 100 units straight up, against the mask without vegetation.
                if (Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, 100f, overheadMask)) continue;

                bool crowded = false;
                foreach (Occupied o in occupied)
                    crowded |= Utils.DistanceXZ(o.Position, p) < Mathf.Max(room, o.Radius) + TreeSpacingMargin;
                if (crowded) continue;

                candidates.Add(p);
            }

            // A type that finds no spot while some were rejected for their biome
            // is one the terrain does not match, not a shortage of room.
            if (candidates.Count == 0 && outsideBiome > 0 && _loggedBiome.Add(type))
                DvergrWorkersPlugin.Log.LogInfo("Tree farmer: " + type.Prefab.name + " cannot be planted here, wrong biome (" +
                    Heightmap.FindBiome(Home) + " is not in plant biomes " + type.Plant.m_biome + ")");

            Vector3 here = transform.position;
            // Sorted by distance from where the worker stands now, not from home, so each batch
            // starts close by.
            candidates.Sort((a, b) => Vector3.Distance(a, here).CompareTo(Vector3.Distance(b, here)));

            // Spots are kept apart from one another as well, so a batch spreads
            // out rather than bunching around its first find.
            var chosen = new List<Vector3>();
            int checks = 0;
            foreach (Vector3 p in candidates)
            {
                bool tooClose = false;
                foreach (Vector3 other in chosen)
                    tooClose |= Utils.DistanceXZ(other, p) < room * 2f + TreeSpacingMargin;
                if (tooClose) continue;

                // Spots confirmed unreachable are skipped without a check; ones
                // under suspicion wait out their grace time first.
                if (UnreachableSpots.IsKnown(p)) continue;
                // Counted so BeginRound can schedule a retry when nothing else was found.
                if (UnreachableSpots.IsPending(p)) { _pendingChecks++; continue; }
                // Counts only spots that get a real pathfind. Known, pending and too-close spots
                // cost nothing, so up to MaxReachChecks pathfinds run per call.
                if (checks++ >= MaxReachChecks) break;

                // A spot the worker cannot path to is only suspected here; it is
                // written off once a later check confirms it.
                var target = p;
                // The target is copied into a local so the lambda captures this spot's value.
                // Capturing the foreach variable could capture a shared variable, depending on the
                // compiler.
                if (!Navigator.CanReach((Vector3 from) => target))
                {
                    UnreachableSpots.Suspect(p);
                    _pendingChecks++;
                    continue;
                }
                chosen.Add(p);
                if (chosen.Count >= max) break;
            }
            return chosen;
        }

        /// <summary>
        /// Whether the vegetation mask marks the spot as grass ground. In the
        /// Ashlands the mask is read the other way round.
        /// </summary>
        private static bool HasDirt(Heightmap heightmap, Vector3 p)
        {
            float mask = heightmap.GetVegetationMask(p);
            // An Ashlands spot counts as grass ground only where the mask is at most 0.1.
            // Elsewhere the mask must be at least 0.25.
            return heightmap.GetBiome(p) == Heightmap.Biome.AshLands
                ? mask <= 0.1f
                : mask >= 0.25f;
        }

        private static bool FlatEnough(Vector3 p, int terrainMask)
        {
            // Casts from 2 units above down 6, so ground up to 4 below the estimated height is
            // still found. No terrain hit means not flat.
            if (!Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 6f, terrainMask))
                return false;
            // A normal with y at least 0.8 allows slopes of about 37 degrees at most.
            return hit.normal.y >= 0.8f;
        }

        /// <summary>
        /// Whether the ground under the spot or close to it has been worked into
        /// farmland. Points around the spot are checked as well as the centre,
        /// so a spot just beside a plot is skipped too.
        /// </summary>
        private static bool NearFarmland(Vector3 p)
        {
            // Checks the centre and four points FarmlandClearance away along the axes. Diagonals
            // are not checked.
            foreach (Vector3 d in new[] { Vector3.zero,
                                          Vector3.right * FarmlandClearance, Vector3.left * FarmlandClearance,
                                          Vector3.forward * FarmlandClearance, Vector3.back * FarmlandClearance })
            {
                Heightmap h = Heightmap.FindHeightmap(p + d);
                if (h != null && h.IsCultivated(p + d)) return true;
            }
            return false;
        }

        protected override bool BeginRound()
        {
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

            if (!PlantCatalogue.Trees.Any())
            {
                IdleNote = "No tree saplings found in the cultivator";
                return false;
            }

            if (!AnythingToPlant())
            {
                _plantedLastRound = 0;
                // Spots still under suspicion may yet turn out reachable, so
                // another look comes shortly.
                if (_pendingChecks > 0) RetrySoon(15f);
                IdleNote = NothingToDoNote();
                return false;
            }

            Equipment.EquipTool();
            _phase = Phase.Plan;
            DvergrWorkersPlugin.Log.LogInfo("Tree farmer round started");
            return true;
        }

        /// <summary>
        /// Whether a round has work to do. Updates the `_full`/`_noSupply`/
        /// `_noSpots` flags `NothingToDoNote` reads.
        /// </summary>
        private bool AnythingToPlant()
        {
            var families = CountFamilies(out int total);

            // At or above the limit, a round still runs while seeds are carried, so they can be
            // returned.
            if (total >= WorkerConfig.MaxTrees.Value)
            {
                _full = true;
                return CarryingSeeds(); // still needs to put the unused ones back
            }

            foreach (string family in OrderedFamilies(families))
            {
                PlantType type = ChooseType(family);
                if (type == null) { _noSupply = true; continue; }
                if (FindSpots(type, 1).Count > 0) return true;
                _noSpots = true;
            }

            return CarryingSeeds();
        }

        private string NothingToDoNote()
        {
            if (_full) return "The forest is full";
            // Each message needs just one cause. When both or neither hold, no note is shown.
            if (_noSupply && !_noSpots) return "Waiting for tree seeds in a chest";
            if (_noSpots && !_noSupply) return "No suitable ground to plant trees";
            return null;
        }

        protected override bool RunTask(float dt)
        {
            switch (_phase)
            {
                case Phase.Plan:   return Plan();
                case Phase.Fetch:  return Fetch(dt);
                case Phase.Walk:   return Walk(dt);
                case Phase.Plant:  return PlantNow(dt);
                case Phase.Return: return Return(dt);
                default:           return false;
            }
        }

        private bool Plan()
        {
            // Spots left in the batch and enough seeds carried for the next one:
            // walk there.
            if (_batchSpots.Count > 0 && _batchType != null &&
                Logistics.Carried.CountItems(_batchType.RequiredShared, -1) >= _batchType.Amount)
                return BeginWalk(_batchSpots[0]);
            _batchSpots.Clear();

            if (StartBatch()) return true;
            // With no batch left, spare seeds of any tree type are returned before the round ends.
            if (CarryingSeeds()) return StartReturn();

            if (_planted == 0) IdleNote = NothingToDoNote();
            EndRound(true);
            return false;
        }

        /// <summary>
        /// Chooses a type and the spots for it, as many as the trip size, the
        /// room below the limit and the supply allow, and fetches the seeds still
        /// missing.
        /// </summary>
        private bool StartBatch()
        {
            var families = CountFamilies(out int total);
            // Room below the limit caps the batch, so one trip cannot take the total past
            // MaxTrees.
            int room = WorkerConfig.MaxTrees.Value - total;
            if (room <= 0) { _full = true; return false; }

            foreach (string family in OrderedFamilies(families))
            {
                PlantType type = ChooseType(family);
                if (type == null) { _noSupply = true; continue; }

                var spots = FindSpots(type, Mathf.Min(WorkerConfig.TreesPerTrip.Value, room));
                if (spots.Count == 0) { _noSpots = true; continue; }

                // Integer division: 7 seeds at 2 each allow 3 plantings, even if more spots were
                // found.
                int count = Mathf.Min(spots.Count, Supply(type.RequiredShared) / type.Amount);
                if (count <= 0) continue;

                _batchType = type;
                _batchSpots.Clear();
                _batchSpots.AddRange(spots.GetRange(0, count));

                // Only the shortfall is fetched. Seeds already carried count toward the batch.
                int need = count * type.Amount - Logistics.Carried.CountItems(type.RequiredShared, -1);
                if (need > 0)
                {
                    string shared = type.RequiredShared;
                    if (Logistics.BeginFetchAny(i => i.m_shared.m_name == shared, need))
                    {
                        _phase = Phase.Fetch;
                        SetStatus("Fetching seeds to plant");
                        return true;
                    }
                    DvergrWorkersPlugin.Log.LogInfo("Tree farmer fetch failed: " + Logistics.Reason);
                    // A type whose fetch could not start is passed over for the rest of the round,
                    // and the next family is tried.
                    _failedTypes.Add(type);
                    _batchSpots.Clear();
                    continue;
                }

                _phase = Phase.Plan;
                return true;
            }

            return false;
        }

        private bool Fetch(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed:
                    // A sapling that has run out somewhere else should not take
                    // the rest of the round with it.
                    DvergrWorkersPlugin.Log.LogInfo("Tree farmer fetch failed: " + Logistics.Reason);
                    // Control goes back to Plan whether the fetch finished or failed. Plan only
                    // walks if enough seeds ended up carried.
                    if (_batchType != null) _failedTypes.Add(_batchType);
                    break;
            }
            _phase = Phase.Plan;
            return true;
        }

        /// <summary>
        /// Starts the walk to the given planting spot. A spot with no reachable
        /// place next to it is dropped from the batch.
        /// </summary>
        private bool BeginWalk(Vector3 spot)
        {
            if (!Navigator.Begin("planting spot", (Vector3 from) => spot, rememberFailure: true))
            {
                DvergrWorkersPlugin.Log.LogInfo("No reachable spot next to a planting spot, skipping");
                // Removes the first spot, the one passed in, so Plan goes on to the next one.
                _batchSpots.RemoveAt(0);
                _phase = Phase.Plan;
                return true;
            }

            _phase = Phase.Walk;
            SetStatus("Walking to plant a " + _batchType.Prefab.name.Replace("sapling_", ""));
            return true;
        }

        private bool Walk(float dt)
        {
            switch (Navigator.Step(dt))
            {
                case NavResult.Moving: return true;
                case NavResult.InReach:
                // A blocked walk still plants from where the worker stopped. The room check in
                // PlantNow decides if the spot is usable.
                case NavResult.CloseEnough:
                    _timer = PlantTime;
                    _phase = Phase.Plant;
                    return true;
                case NavResult.Failed:
                    // The spot may be unreachable after all. Remembered as such
                    // for a while, so every pass over it does not end here.
                    if (_batchSpots.Count > 0)
                    {
                        Vector3 failed = _batchSpots[0];
                        UnreachableSpots.Add(failed);
                        // And thereabouts, so another batch is not walked here.
                        _batchSpots.RemoveAll(s => Utils.DistanceXZ(s, failed) < 4f);
                    }
                    _phase = Phase.Plan;
                    return true;
                default:
                    return true;
            }
        }

        private bool PlantNow(float dt)
        {
            Ai.StopMoving();
            _timer -= dt;
            if (_timer > 0f) return true;

            // Planting waits PlantTime after arrival. The spot is taken off the batch whether or
            // not the planting succeeds.
            if (_batchSpots.Count == 0 || _batchType == null) { _phase = Phase.Plan; return true; }

            Vector3 spot = _batchSpots[0];
            _batchSpots.RemoveAt(0);
            PlantType type = _batchType;

            // Checked now rather than when the batch was planned: something may
            // have grown there since.
            ItemDrop.ItemData seed = null;
            foreach (ItemDrop.ItemData item in Logistics.Carried.GetAllItems())
                if (item.m_shared.m_name == type.RequiredShared && item.m_stack >= type.Amount)
                {
                    seed = item;
                    break;
                }
            int ground = LayerMask.GetMask("Default", "static_solid", "Default_small",
                                           "piece", "piece_nonsolid");
            float room = Mathf.Max(type.Plant.m_growRadius, 0.5f);

            if (seed != null
                // The biome and the room around the spot are checked again
                // before a seed is spent.
                && PlantCatalogue.BiomeAllows(type, spot)
                && !Physics.CheckSphere(spot + Vector3.up * 0.2f, room + 0.3f, ground))
            {
                Logistics.Carried.RemoveItem(seed, type.Amount);
                Quaternion rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                GameObject placed = Object.Instantiate(type.Prefab, spot, rotation);

                // The piece's own place effect, as when a player plants one.
                type.Piece.m_placeEffect.Create(spot, rotation, placed.transform, 1f);
                Animation.PlaySwing();

                DvergrWorkersPlugin.Log.LogInfo("Tree farmer planted " + type.Prefab.name + " in " + Heightmap.FindBiome(spot));
                _planted++;
                _plantedSpots.Add(new Occupied { Position = spot, Radius = room });
                // Counted per family and by spot, so CountFamilies and FindSpots see this tree
                // even after its zone unloads.
                _plantedByFamily[type.Family] = _plantedByFamily.TryGetValue(type.Family, out int have) ? have + 1 : 1;
                SetStatus("Planting a " + type.Prefab.name.Replace("sapling_", ""));
            }

            _phase = Phase.Plan;
            return true;
        }

        private bool StartReturn()
        {
            var names = PlantCatalogue.TreeSeedNames;
            // If no input chest accepts the seeds, the round ends with them still carried.
            if (!Logistics.BeginDeposit(i => names.Contains(i.m_shared.m_name), ChestKind.Input))
            {
                EndRound(true);
                return false;
            }
            _phase = Phase.Return;
            SetStatus("Returning spare seeds to a chest");
            return true;
        }

        private bool Return(float dt)
        {
            switch (Logistics.Step(dt))
            {
                case LogisticsResult.Moving: return true;
                case LogisticsResult.Failed: EndRound(true); return false;
            }
            // Deposits again only if the last one moved something, so a chest that takes nothing
            // ends the round instead of retrying forever.
            if (Logistics.Transferred > 0 && CarryingSeeds()) return StartReturn();
            EndRound(true);
            return false;
        }
    }

    /// <summary>
    /// Planting spots confirmed out of reach, kept for a while rather than
    /// pathfound to again on every round. A spot is only confirmed after it has
    /// come back unreachable twice, with at least the grace time between.
    /// </summary>
    internal static class UnreachableSpots
    {
        private const float Cell = 2f;
        private const float Memory = 300f;
        /// <summary>
        /// How soon a spot that came back unreachable is asked about again. One
        /// such result means nothing by itself.
        /// </summary>
        private const float Grace = 12f;
        private static readonly Dictionary<long, float> Until = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> Suspected = new Dictionary<long, float>();

        /// <summary>
        /// Packs the two rounded grid coordinates into one key: x cell times 1000003 plus z cell. A
        /// point at x = 10, z = -6 falls in cell (5, -3) and gets 5 * 1000003 - 3 = 5000012. Points
        /// less than a cell apart share a key, so one failure covers a 2 by 2 patch.
        /// </summary>
        private static long Key(Vector3 p) =>
            ((long)Mathf.RoundToInt(p.x / Cell) * 1000003L) + Mathf.RoundToInt(p.z / Cell);

        /// <summary>
        /// Overwrites any earlier expiry, so a spot reported again is remembered for a full Memory
        /// from now.
        /// </summary>
        public static void Add(Vector3 p) => Until[Key(p)] = Time.time + Memory;

        /// <summary>A spot believed unreachable but not yet shown to be, so it is
        /// left alone until its grace time has passed.</summary>
        public static bool IsPending(Vector3 p) =>
            Suspected.TryGetValue(Key(p), out float t) && Time.time - t < Grace;

        /// <summary>
        /// Records a finding that a spot cannot be walked to. It is not believed
        /// on a single result: a second one after the grace time, and within the
        /// memory time, confirms it; otherwise the suspicion starts afresh.
        /// </summary>
        public static void Suspect(Vector3 p)
        {
            long k = Key(p);
            // A second report confirms only if it comes at least Grace and under Memory seconds
            // after the first. A report inside the grace time, or one so late the first is stale,
            // restarts the clock at now.
            if (Suspected.TryGetValue(k, out float t) && Time.time - t >= Grace &&
                Time.time - t < Memory)
            {
                Add(p);
                Suspected.Remove(k);
            }
            else
                Suspected[k] = Time.time;
        }

        /// <summary>
        /// Expired entries are never removed; they stop counting once Time.time passes their stored
        /// time.
        /// </summary>
        public static bool IsKnown(Vector3 p) =>
            Until.TryGetValue(Key(p), out float t) && Time.time < t;
    }
}
