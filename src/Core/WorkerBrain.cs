using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using DvergrWorkers.Beds;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using DvergrWorkers.Prefabs;
using UnityEngine;

namespace DvergrWorkers.Core
{
    /// <summary>
    /// Everything a Dvergr worker does, the same for every kind.
    ///
    /// Work proceeds in rounds. Between rounds the Dvergr belongs to its
    /// bed and stays within the job radius of it. A worker that must not
    /// belong there despawns: one whose bed is gone, one whose zone is
    /// loaded while the bed is not, or any but the oldest worker of one bed.
    ///
    /// A round never starts while the worker is being attacked or at night.
    ///
    /// Before a round the worker checks its chests, and works on what is
    /// reachable from there; if before a round the worker has something to
    /// do but no chest to do it with, it says so instead of working on what
    /// would sit there.
    /// </summary>
    public abstract class WorkerBrain : MonoBehaviour, Interactable
    {
        /// <summary>
        /// Every live worker, keyed by its GameObject. Added in Awake and removed in OnDestroy.
        /// Readers skip null entries because a destroyed Unity object compares equal to null.
        /// </summary>
        private static readonly Dictionary<GameObject, WorkerBrain> Instances =
            new Dictionary<GameObject, WorkerBrain>();

        /// <summary>
        /// One watch is shared by all workers. Tick restarts it right before TickCore, so each
        /// reading covers only the TickCore call that follows.
        /// </summary>
        private static readonly Stopwatch TickWatch = new Stopwatch();

        public static bool TryGet(GameObject go, out WorkerBrain worker) => Instances.TryGetValue(go, out worker);
        internal abstract WorkerRole Role { get; }

        protected ZNetView Nview { get; private set; }
        protected Humanoid Humanoid { get; private set; }
        protected Character Character { get; private set; }
        protected MonsterAI Ai { get; private set; }
        internal WorkerEquipment Equipment { get; private set; }
        internal WorkerNavigator Navigator { get; private set; }
        internal WorkerLogistics Logistics { get; private set; }
        internal WorkerAnimation Animation { get; private set; }
        internal WorkerSleep Sleep { get; private set; }
        internal WorkerWander Wander { get; private set; }
        public bool IsAsleep => Sleep != null && Sleep.IsAsleep;
        string _threatSource = "";

        /// <summary>
        /// Wait only this long, rather than the full interval, before trying
        /// again after a round that found nothing to do.
        /// </summary>
        protected void RetrySoon(float seconds) => _retrySoon = seconds;

        /// <summary>
        /// Can only bring the next round forward, never push it back. With a round due in 50 s,
        /// StartNextRoundWithin(5) makes it due in 5 s, while StartNextRoundWithin(90) changes
        /// nothing.
        /// </summary>
        protected void StartNextRoundWithin(float seconds)
        {
            _nextRound = Mathf.Min(_nextRound, Time.time + seconds);
        }

        float _nextRound;
        /// <summary>
        /// Seconds after Awake before the first round may start.
        /// </summary>
        const float FirstRoundDelay = 10f;

        /// <summary>
        /// May be shorter than the round interval, for work - like
        /// recovering items - that comes to the worker rather than the
        /// other way around.
        /// </summary>
        float _retrySoon;

        /// <summary>
        /// Why a worker that is able to work is standing still, in the
        /// words a person would use. Set by every condition that simply
        /// waits out - nothing to firewood, to cook, to do - so that the
        /// hover text can say "No wood to cut" rather than "Idle", which
        /// tells a player nothing about what to fix or wait for.
        /// </summary>
        protected string IdleNote { get; set; }
        float _threatTimer;
        bool _threatened;

        protected Vector3 Home { get; private set; }
        bool _hasHome;
        protected bool InRound { get; private set; }

        /// <summary>
        /// Whether the worker currently has work to do. Another worker may
        /// then watch for it to finish.
        /// </summary>
        public bool IsWorking => InRound;

        /// <summary>
        /// Whether this kind of worker finds <paramref name="sharedName"/>
        /// useful. What keeps a worker from carrying things its kind does
        /// without until someone else takes them - the baker's grain away
        /// from the fire, the feeder's food away from the breeder, the
        /// nurse's seeds away from the planter.
        /// </summary>
        internal virtual bool WantsItem(string sharedName) => false;

        /// <summary>
        /// How many workers of this kind there are, and how many of the
        /// <paramref name="sharedName"/> they are between them, within
        /// <paramref name="radius"/> of a point.
        ///
        /// Anything further away is somebody else's work - a second base of
        /// the player's, or a pair of Dvergr building the henhouse and the
        /// workshop while another pair sit by the furnace.
        /// </summary>
        internal static void CountConsumers(string sharedName, Vector3 near, float radius,
            out int workers, out int carried)
        {
            // Distance is measured from each worker's Home, not from where it stands. A worker
            // whose home is not yet applied counts as living at the world origin.
            workers = 0;
            carried = 0;
            foreach (var brain in Instances.Values)
            {
                if (brain == null || brain.Logistics == null) continue;
                if (Utils.DistanceXZ(brain.Home, near) > radius) continue;
                if (!brain.WantsItem(sharedName)) continue;
                workers++;
                carried += brain.Logistics.Carried.CountItems(sharedName);
            }
        }

        bool _wasOwner;

        protected virtual void Awake()
        {
            Nview = GetComponent<ZNetView>();
            Humanoid = GetComponent<Humanoid>();
            Character = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();

            Equipment = new WorkerEquipment(Humanoid, Role.ToolPrefab);
            Navigator = new WorkerNavigator(Ai, Character, Role);
            // Passed as delegates so that Home and the job radius are read when used. Home is only
            // set later, in Start or OnBound.
            Logistics = new WorkerLogistics(Humanoid, Navigator, () => Home,
                () => WorkerConfig.JobRadius.Value + TaskRadiusTolerance);
            Animation = new WorkerAnimation(Character, Role);
            Sleep = new WorkerSleep(Nview, Character, Ai, Navigator);
            Wander = new WorkerWander(transform, Ai, Navigator, DistanceToNearestOther);
            // The configured size replaces the prefab's inventory size for every worker.
            Humanoid.GetInventory().m_width = WorkerConfig.InventoryWidth.Value;
            Humanoid.GetInventory().m_height = WorkerConfig.InventoryHeight.Value;

            _nextRound = Time.time + FirstRoundDelay;
            Instances[gameObject] = this;
        }

        protected virtual void Start()
        {
            ApplyHome();
        }

        void LateUpdate()
        {
            Sleep.ApplyPose();
        }

        void OnDestroy()
        {
            Instances.Remove(gameObject);
        }

        public void OnBound() => ApplyHome();

        /// <summary>
        /// A stored home of exactly Vector3.zero counts as no home, so ApplyHome leaves _hasHome
        /// false and TickCore keeps retrying.
        /// </summary>
        private void ApplyHome()
        {
            if (Nview == null || !Nview.IsValid()) return;
            Vector3 home = Nview.GetZDO().GetVec3(WorkerBed.HomeKey, Vector3.zero);
            if (home == Vector3.zero) return;
            Home = home;
            _hasHome = true;
            // Ties MonsterAI's own spawn point and roaming range to the bed, so its roaming stays
            // around home as well.
            Ai.m_spawnPoint = home;
            Ai.m_randomMoveRange = WorkerConfig.JobRadius.Value;
        }

        public bool Tick(MonsterAI ai, float dt)
        {
            // Counters are captured before the work so that the report shows only what this tick
            // added. A change in the gen-0 collection count means a garbage collection ran during
            // it.
            string statusBefore = _status;
            int pathsBefore = WorkerPaths.Queries;
            double pathMsBefore = WorkerPaths.Milliseconds;
            int collectionsBefore = GC.CollectionCount(0);

            TickWatch.Restart();
            bool result = TickCore(ai, dt);
            double elapsed = TickWatch.Elapsed.TotalMilliseconds;

            if (elapsed > SlowTickMs) ReportSlowTick(elapsed, statusBefore,
                WorkerPaths.Queries - pathsBefore,
                WorkerPaths.Milliseconds - pathMsBefore,
                GC.CollectionCount(0) - collectionsBefore);
            return result;
        }

        /// <summary>
        /// Ticks over 30 ms are reported, but at most once every 10 s per worker.
        /// </summary>
        const double SlowTickMs = 30.0;
        const float SlowTickReportInterval = 10f;
        float _nextSlowReport;
        int _slowTicksUnreported;

        /// <summary>
        /// Ticks that arrive inside the quiet period are only counted. With slow ticks at 0, 3, 7
        /// and 12 s, the ones at 0 and 12 are logged, and the second log adds "2 more slow
        /// updates".
        /// </summary>
        private void ReportSlowTick(double ms, string before, int paths, double pathMs, int collections)
        {
            if (Time.time < _nextSlowReport)
            {
                _slowTicksUnreported++;
                return;
            }
            _nextSlowReport = Time.time + SlowTickReportInterval;

            string status = _status == before
                ? "\"" + Text.Show(before) + "\""
                : "\"" + Text.Show(before) + "\" -> \"" + Text.Show(_status) + "\"";
            string detail = paths > 0 ? $"{paths} path queries {Format((float)pathMs)} ms" : "no path queries";
            if (collections > 0) detail += ", garbage collection ran";
            if (_slowTicksUnreported > 0)
            {
                detail += $", {_slowTicksUnreported} more slow updates since the last report";
                _slowTicksUnreported = 0;
            }

            DvergrWorkersPlugin.Log.LogWarning(
                $"Slow update: {Role.Name} worker took {Format((float)ms)} ms " +
                $"({(InRound ? "in a round" : "between rounds")}, status {status}; {detail})");
        }

        /// <summary>
        /// Steps run in this order: ownership, cargo, home, bed, background work, water, threat,
        /// then the round. Each early return skips everything after it for this tick.
        /// </summary>
        private bool TickCore(MonsterAI ai, float dt)
        {
            if (Nview == null || !Nview.IsValid() || !Nview.IsOwner())
            {
                // Clearing this means that regaining ownership later reloads the saved cargo.
                _wasOwner = false;
                return false;
            }
            if (!_wasOwner)
            {
                _wasOwner = true;
                // Must run before the first SaveCargo. The cargo timer starts at zero, so without
                // this the current inventory would overwrite the saved record on the first owned
                // tick.
                LoadCargo();
            }

            // Remember what is carried, so that it survives the zone unloading.
            _cargoTimer -= dt;
            // The ZDO is written at most once per second, and only when the cargo has changed (see
            // SaveCargo).
            if (_cargoTimer <= 0f)
            {
                _cargoTimer = CargoSaveInterval;
                SaveCargo();
            }

            if (!_hasHome)
            {
                ApplyHome();
                if (!_hasHome) return false;
            }

            // A false result may mean the worker has just been destroyed, so nothing else may run.
            if (!CheckBelongsToBed(dt)) return false;
            BackgroundWork(dt);
            // While swimming towards a known shore, nothing below runs, including the threat scan
            // and the round's task.
            if (LeaveWater(dt)) return true;
            UpdateThreat(dt);

            // Night: end the round, and rest in the Dvergr's own bed for as
            // long as there is night - whether the round was over or not.
            bool night = EnvMan.IsNight() && !WorkerConfig.WorkAtNight.Value;

            // Clears every target and the alert, near or far, but only between rounds and with no
            // threat.
            if (!_threatened && !InRound)
            {
                ForgetDistantTargets(ai);
            }
            IgnoreTrainingDummy(ai);

            bool hasTarget = ai.GetTargetCreature() != null || ai.GetStaticTarget() != null;

            Equipment.Update(night || Sleep.IsAsleep);

            if (InRound)
            {
                if (_threatened || night)
                {
                    DvergrWorkersPlugin.Log.LogInfo($"{Role.Name} interrupted: " +
                        (_threatened ? _threatSource : "night"));
                    EndRound(finished: false);
                    // EndRound has just set the usual interval. A threat replaces it with the
                    // threat delay, while night keeps the full interval.
                    if (!night) _nextRound = Time.time + WorkerConfig.ThreatRetryDelay.Value;
                    return false;
                }
                return RunTask(dt);
            }

            bool paused = IsOnBreak();

            // Between rounds, night means the Dvergr is in its bed.
            if (night) SetStatus("$dw_status_resting");
            else SetStatus(paused ? "$dw_status_on_break" : IdleNote ?? IdleStatus());

            bool wasAsleep = Sleep.IsAsleep;
            // No sleep while threatened. A worker that is awake also stays up if it has a target
            // or is alerted, but one already asleep is not woken by these.
            bool shouldSleep = night && !(_threatened || (!wasAsleep && (hasTarget || ai.IsAlerted())));
            if (shouldSleep && Sleep.Rest(dt, BedId, out string restStatus))
            {
                SetStatus(restStatus);
                return true;
            }
            if (!shouldSleep)
            {
                var bed = WorkerBed.FindLoaded(BedId);
                // Vector3.zero is passed when the bed is not loaded.
                Sleep.WakeUp(bed != null ? bed.transform.position : Vector3.zero);
            }

            if (_threatened || hasTarget || ai.IsAlerted()) return false;
            bool mayStart = !night && !paused && Time.time >= _nextRound;
            if (mayStart)
            {
                // _nextRound is left as it is, so the chests are checked again on every tick until
                // they are there.
                if (!ChestsReady()) return Idle(dt);
                IdleNote = null;
                // Set before BeginRound so the subclass sees a round in progress while it starts
                // one. Reset below if BeginRound finds nothing to do.
                InRound = true;
                if (BeginRound())
                {
                    Equipment.EquipTool();
                    return RunTask(dt);
                }
                InRound = false;
                // A retry delay requested by RetrySoon is used for this one wait only, then
                // cleared.
                _nextRound = Time.time + (_retrySoon > 0f ? _retrySoon : Role.Interval.Value);
                _retrySoon = 0f;
                return false;
            }

            return Idle(dt);
        }

        private bool IsOnBreak()
        {
            WorkerBed bed = WorkerBed.FindLoaded(BedId);
            return bed != null && bed.IsPaused;
        }


        #region player interaction

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a single press of the alternate use toggles the break. Holding, or a plain use,
            // does nothing here.
            if (hold || !alt) return false;
            WorkerBed bed = WorkerBed.FindLoaded(BedId);
            if (bed == null) { user.Message(MessageHud.MessageType.Center, "$dw_msg_bed_too_far"); return false; }
            bed.TogglePaused(user);
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>The worker hover text a player sees.</summary>
        internal string GetHoverText()
        {
            WorkerBed bed = WorkerBed.FindLoaded(BedId);
            bool paused = bed != null && bed.IsPaused;
            // Read from the ZDO, so clients that do not own the worker show the owner's status
            // too.
            string text = "<color=#cccccc>" + Text.Show(GetStatus()) + "</color>";
            if (paused && IsWorking)
                text +=
                    "\n<color=" + WorkerBed.BreakColour + ">$dw_break_after_round</color>";
            text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ";
            text += paused ? "$dw_back_to_work" : "$dw_take_break";
            return Localization.instance.Localize(text);
        }

        #endregion

        static string Format(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        protected void EndRound(bool finished)
        {
            InRound = false;
            _nextRound = Time.time + Role.Interval.Value;
            // Movement and the tool are released before OnRoundEnded runs.
            Ai.StopMoving();
            Equipment.ReleaseTool();
            OnRoundEnded(finished);
            DvergrWorkersPlugin.Log.LogInfo($"{Role.Name} round " + (finished ? "finished" : "interrupted"));
        }

        /// <summary>
        /// Checked before a round rather than while tidying up within one:
        /// working through what is reachable from a missing chest ends with
        /// the output resting where it was made, which is where it came
        /// from - every round, forever.
        ///
        /// Says what is missing, for the same reason.
        /// </summary>
        private bool ChestsReady()
        {
            ChestUse chests = Role.Chests;
            // Input is checked first, so when both chests are missing only the input note is
            // shown.
            if ((chests & ChestUse.Input) != 0 && !Logistics.HasChest(ChestKind.Input))
            {
                IdleNote = "$dw_status_needs_input_chest";
                return false;
            }
            if ((chests & ChestUse.Output) != 0 && !Logistics.HasChest(ChestKind.Output))
            {
                IdleNote = "$dw_status_needs_output_chest";
                return false;
            }
            return true;
        }

        private static void ForgetDistantTargets(MonsterAI ai)
        {
            if (ai.GetTargetCreature() != null || ai.GetStaticTarget() != null || ai.IsAlerted())
            {
                ai.m_targetCreature = null;
                ai.m_targetStatic = null;
                ai.SetAlerted(false);
            }
        }

        // How far beyond the job radius a worker may stray before walking
        // back to its bed.
        const float LeashTolerance = 3f;

        // How long ago a hurt still counts as a threat, in seconds.
        const float EngagedHold = 8f;

        // How far beyond the job radius a task target may lie.
        internal const float TaskRadiusTolerance = 3f;

        private bool Idle(float dt)
        {
            // Wandering happens only while within the leash distance.
            return Leash(dt) || Wander.Update(dt, Home);
        }

        private float DistanceToNearestOther(Vector3 point)
        {
            // Stays float.MaxValue when no other worker exists.
            float distance = float.MaxValue;
            foreach (var brain in Instances.Values)
            {
                if (brain == null || brain == this) continue;
                distance = Mathf.Min(distance, Vector3.Distance(brain.transform.position, point));
            }
            return distance;
        }

        /// <summary>Walk back to the bed once far enough away.</summary>
        private bool Leash(float dt)
        {
            float radius = WorkerConfig.JobRadius.Value;
            // With a job radius of 20, the worker turns back beyond 23 m and walks until within 10
            // m of home.
            if (Utils.DistanceXZ(transform.position, Home) <= radius + LeashTolerance) return false;
            SetStatus("$dw_status_heading_back_to_bed");
            Ai.MoveTo(dt, Home, radius * 0.5f, false);
            return true;
        }


        /// <summary>
        /// Whether a point lies within the job radius of home, give or take a
        /// little tolerance.
        /// </summary>
        protected bool InJobArea(Vector3 point)
            => Utils.DistanceXZ(point, Home) <= WorkerConfig.JobRadius.Value + TaskRadiusTolerance;

        /// <summary>
        /// Whether a player or worker nearby, this one included, has been hurt
        /// recently. Every worker uses the same simple rule rather than
        /// tracking damage per attacker, so one unrelated blow can stop a round.
        /// </summary>
        private void UpdateThreat(float dt)
        {
            // The scan runs every 0.5 s. _threatened keeps its last result in between.
            _threatTimer -= dt;
            if (_threatTimer > 0f) return;
            _threatTimer = 0.5f;

            _threatened = false;
            float radius = WorkerConfig.ThreatRadius.Value;
            foreach (Character other in Character.GetAllCharacters())
            {
                // Only players and workers count.
                if (!other.IsPlayer() && !TryGet(other.gameObject, out _)) continue;
                if (Vector3.Distance(other.transform.position, transform.position) > radius) continue;
                if (!EnemyHits.HurtRecently(other, EngagedHold, out float when, out string attacker)) continue;

                _threatened = true;
                _threatSource = $"{attacker} hurt {Describe(other)} {Format(when)}s ago, {Format(Vector3.Distance(other.transform.position, transform.position))}m away";
                // The first hurt character found supplies the reason that is logged when a round
                // is interrupted.
                return;
            }
        }

        float _shoreTimer;
        bool _hasShore;
        Vector3 _shore;
        const float ShoreSearchDistance = 30f;
        const float ShoreSearchInterval = 2f;

        /// <summary>
        /// Head for dry land while in the water, carrying or not. Whatever was
        /// being done stops - a worker walking out with its tools would be
        /// interrupted again for carrying them.
        /// </summary>
        private bool LeaveWater(float dt)
        {
            if (!Character.IsSwimming())
            {
                // Leaving the water resets the search, so the next swim searches for a shore at
                // once.
                _hasShore = false;
                _shoreTimer = 0f;
                return false;
            }
            _shoreTimer -= dt;
            if (_shoreTimer <= 0f)
            {
                _shoreTimer = ShoreSearchInterval;
                _hasShore = Navigator.FindShore(ShoreSearchDistance, out _shore);
            }
            // When no shore is found within 30 m, the tick falls through to the usual logic, and
            // the search is retried every 2 s.
            if (!_hasShore) return false;

            Vector3 direction = _shore - transform.position;
            // Only the horizontal heading is used.
            direction.y = 0f;
            Ai.MoveTowards(direction.normalized, true);
            SetStatus("$dw_status_leaving_water");
            return true;
        }

        private string Describe(Character other)
            => other == Character ? "this worker" : (other.IsPlayer() ? ((Player)other).GetPlayerName() : other.m_name);


        private static void IgnoreTrainingDummy(MonsterAI ai)
        {
            Character target = ai.GetTargetCreature();
            if (target != null && target.GetFaction() == Character.Faction.TrainingDummy)
                ai.m_targetCreature = null;
        }

        #region identity

        float _bedCheckTimer;
        int _bedMissingChecks;

        /// <summary>
        /// Confirm this worker is still wanted: its bed has not been removed
        /// while the zone stayed loaded, and it is not the second worker of one
        /// bed, which the player may save before the first has despawned.
        /// </summary>
        private bool CheckBelongsToBed(float dt)
        {
            _bedCheckTimer -= dt;
            if (_bedCheckTimer > 0f) return true;
            // The check runs every 10 s. The timer starts at zero, so the first check is on the
            // first tick.
            _bedCheckTimer = 10f;

            string bedId = BedId;
            if (bedId.Length == 0) return Despawn("worker without a bed");

            foreach (var brain in Instances.Values)
            {
                // IsOlderThan is a strict order, so of two workers sharing a bed only the younger
                // despawns.
                if (brain != this && brain.BedId == bedId && brain.IsOlderThan(this))
                    return Despawn("duplicate worker");
            }

            // A missing bed counts only while the home's zone is loaded, and only after three
            // checks in a row (about 20 s). Any check that finds the bed loaded resets the count.
            if (!WorkerBed.IsLoaded(bedId) && ZoneSystem.instance.IsZoneLoaded(Home))
            {
                if (++_bedMissingChecks >= 3) return Despawn("bed removed");
            }
            else
            {
                _bedMissingChecks = 0;
            }
            return true;
        }

        private bool Despawn(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo($"Despawning {Role.Name} Dvergr: {reason}");
            // Cargo is dropped before the object is destroyed, so what was carried stays in the
            // world.
            DropCargo();
            Equipment.Discard();
            ZNetScene.instance.Destroy(gameObject);
            return false;
        }

        /// <summary>
        /// What the worker is holding that it did not start with: only that
        /// ever thrown away, or saved for later.
        /// </summary>
        private bool IsCargo(ItemDrop.ItemData item)
        {
            // The equipped item, the kind's tool and anything the prefab starts with are never
            // cargo. Matching is by shared name, so a picked-up item with a default item's name is
            // kept as equipment.
            if (item == null || item.m_equipped || item.m_dropPrefab == null) return false;
            if (!string.IsNullOrEmpty(Role.ToolPrefab) && item.m_dropPrefab.name == Role.ToolPrefab) return false;
            return !DefaultItemNames().Contains(item.m_shared.m_name);
        }

        HashSet<string> _defaultNames;

        /// <summary>
        /// Built once per worker from every item list the Humanoid can spawn with.
        /// </summary>
        private HashSet<string> DefaultItemNames()
        {
            if (_defaultNames != null) return _defaultNames;
            _defaultNames = new HashSet<string>();

            var lists = new List<GameObject>();
            lists.AddRange(Humanoid.m_defaultItems);
            lists.AddRange(Humanoid.m_randomWeapon);
            lists.AddRange(Humanoid.m_randomArmor);
            lists.AddRange(Humanoid.m_randomShield);
            foreach (var set in Humanoid.m_randomSets) lists.AddRange(set.m_items);
            foreach (var item in Humanoid.m_randomItems) lists.Add(item.m_prefab);

            foreach (var prefab in lists)
            {
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) _defaultNames.Add(drop.m_itemData.m_shared.m_name);
            }
            return _defaultNames;
        }

        private List<ItemDrop.ItemData> CargoItems()
        {
            var cargo = new List<ItemDrop.ItemData>();
            foreach (var item in Humanoid.GetInventory().GetAllItems())
                if (IsCargo(item)) cargo.Add(item);
            return cargo;
        }

        string _savedCargo = "";
        float _cargoTimer;
        const string CargoKey = "DW_Cargo";
        const float CargoSaveInterval = 1f;

        /// <summary>
        /// Remember what the worker is carrying. The inventory lives on the
        /// Dvergr's own process, and unloaded objects are saved from the copy
        /// on the ZDO - so without this anything dropped within moments of a
        /// zone unloading had no record to be restored from.
        /// </summary>
        private void SaveCargo()
        {
            var entries = new List<string>();
            foreach (var item in CargoItems())
                entries.Add($"{item.m_dropPrefab.name}|{item.m_stack}|{item.m_quality}");

            string saved = string.Join(";", entries);
            // Unchanged cargo writes nothing to the ZDO.
            if (saved == _savedCargo) return;
            _savedCargo = saved;
            Nview.GetZDO().Set(CargoKey, saved);
        }

        /// <summary>
        /// Give back what was carried when last saved - for a worker that was
        /// unloaded or lost carrying something. Whatever cargo it holds now is
        /// removed first, so that the saved record is not added on top of it.
        /// </summary>
        private void LoadCargo()
        {
            var inventory = Humanoid.GetInventory();
            // The cargo held now is removed first, so the saved stacks replace it rather than
            // adding to it.
            foreach (var item in CargoItems()) inventory.RemoveItem(item);

            _savedCargo = Nview.GetZDO().GetString(CargoKey, "");
            if (_savedCargo.Length == 0) return;

            foreach (string entry in _savedCargo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split('|');
                // Entries with an unknown prefab or an unparsable stack are skipped; the saved
                // quality is given back to each stack.
                var prefab = fields.Length >= 2 ? ObjectDB.instance.GetItemPrefab(fields[0]) : null;
                if (prefab == null || !int.TryParse(fields[1], out int stack)) continue;

                int maxStack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                // Large stacks are split into full-size ones. A saved stack of 120 with a maximum
                // of 50 comes back as 50, 50 and 20.
                while (stack > 0)
                {
                    int give = Math.Min(stack, maxStack);
                    var given = inventory.AddItem(prefab, give);
                    if (given != null && fields.Length >= 3 && int.TryParse(fields[2], out int quality))
                        given.m_quality = quality;
                    stack -= give;
                }
            }
            DvergrWorkersPlugin.Log.LogInfo($"{Role.Name} Dvergr is carrying its saved items again");
        }

        /// <summary>
        /// Put the carried cargo down close to where the worker stands, and
        /// clear the saved record of it.
        /// </summary>
        internal void DropCargo()
        {
            // Only the owner drops cargo, so it is never dropped twice.
            if (Nview == null || !Nview.IsValid() || !Nview.IsOwner()) return;
            var inventory = Humanoid.GetInventory();
            int dropped = 0;
            foreach (var item in CargoItems())
            {
                // Scattered within 0.3 m around a point half a metre up, so the stacks do not
                // spawn in one spot.
                Vector3 position = transform.position + Vector3.up * 0.5f
                    + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop.DropItem(item, item.m_stack, position,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                inventory.RemoveItem(item);
                dropped++;
            }
            // Clearing the record keeps a later LoadCargo from handing the dropped items back.
            _savedCargo = "";
            Nview.GetZDO().Set(CargoKey, "");
            if (dropped > 0)
                DvergrWorkersPlugin.Log.LogInfo($"{Role.Name} Dvergr dropped {dropped} carried stack(s)");
        }

        /// <summary>
        /// Empty when there is no valid view. CheckBelongsToBed despawns a worker whose id is
        /// empty.
        /// </summary>
        internal string BedId => Nview != null && Nview.IsValid()
            ? Nview.GetZDO().GetString(WorkerBed.BedIdKey, "") : "";

        /// <summary>
        /// A worker with no birth record counts as the youngest.
        /// </summary>
        private long Born => Nview.GetZDO().GetLong(WorkerBed.BornKey, long.MaxValue);

        private bool IsOlderThan(WorkerBrain other)
        {
            long mine = Born;
            long theirs = other.Born;
            // Equal birth times fall back to the instance id, so two workers are never both older
            // than each other.
            return mine == theirs ? GetInstanceID() < other.GetInstanceID() : mine < theirs;
        }

        public static bool IsLoaded(string bedId) => FindLoaded(bedId) != null;

        public static WorkerBrain FindLoaded(string bedId)
        {
            // An empty id matches no worker.
            if (bedId.Length == 0) return null;
            foreach (var brain in Instances.Values)
                if (brain != null && brain.BedId == bedId) return brain;
            return null;
        }

        #endregion

        #region status

        // What the worker is doing, written to its ZDO so every client's
        // hover text can show it.
        string _status = "";

        public string GetStatus()
            => Nview != null && Nview.IsValid() ? Nview.GetZDO().GetString(WorkerBed.StatusKey, "$dw_status_idle") : "$dw_status_idle";

        protected void SetStatus(string status)
        {
            // The ZDO is written only on a change. _status starts empty, so the first SetStatus
            // always writes.
            if (status == _status) return;
            _status = status;
            Nview.GetZDO().Set(WorkerBed.StatusKey, status);
        }

        #endregion

        #region round cycle

        /// <summary>Common status while belonging to the bed between rounds.</summary>
        protected virtual string IdleStatus() => "$dw_status_idle";

        /// <summary>Run once per tick while between rounds.</summary>
        protected virtual void BackgroundWork(float dt) { }

        /// <summary>Start a task round. False if nothing can be done.</summary>
        protected abstract bool BeginRound();

        /// <summary>Run once per tick until the round is finished.</summary>
        protected abstract bool RunTask(float dt);

        protected virtual void OnRoundEnded(bool finished) { }

        #endregion
    }
}
