/*
 * Runs a Dvergr worker's decisions on the machine that owns its network object. Tick loads saved
 * cargo when this machine becomes owner, saves it every second, checks that the worker still
 * belongs to a loaded bed, and then does one of four things: continues a work round, sleeps at
 * night, starts a new round once the interval has passed and the role's chests exist, or walks the
 * worker back inside its job radius. Subclasses supply the round through BeginRound and RunTask
 * and close it with EndRound. A static map from game object to brain lets brains find each other
 * by bed id, spot duplicates and count nearby workers that want an item. Home, status and cargo
 * live in the worker's ZDO.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrWorkers
{
    /// <summary>
    /// Base brain for Dvergr workers. The brain drives the vanilla MonsterAI locomotion: it runs
    /// work rounds inside the worker's home area around its bed and brings the worker back when it strays.
    /// </summary>
    public abstract class WorkerBrain : MonoBehaviour
    {
        /// <summary>
        /// Seconds before the first round after Awake. CheckBelongsToBed also uses it as the period
        /// between bed checks.
        /// </summary>
        private const float FirstRoundDelay = 10f;
        /// <summary>
        /// Extra distance past the job radius allowed before Leash takes over, so a worker near the
        /// edge is not pulled back at once.
        /// </summary>
        private const float LeashTolerance = 3f;
        /// <summary>
        /// Margin added to the job radius when judging task points. Awake also passes it to
        /// WorkerLogistics for the chest search radius.
        /// </summary>
        internal const float TaskRadiusTolerance = 3f;

        /// <summary>
        /// Time.time at or after which Tick may start the next round.
        /// </summary>
        private float _nextRound;
        /// <summary>
        /// One-off delay set through RetrySoon. It replaces the role interval only when BeginRound
        /// returns false, and is then reset to zero.
        /// </summary>
        private float _retrySoon;
        /// <summary>
        /// Counts down to the next threat scan, which runs every 0.5 seconds.
        /// </summary>
        private float _threatTimer;
        /// <summary>
        /// Counts down to the next bed check.
        /// </summary>
        private float _bedCheckTimer;
        /// <summary>
        /// Number of bed checks in a row that found the bed missing while its zone was loaded.
        /// </summary>
        private int _bedMissingChecks;
        private bool _threatened;
        /// <summary>
        /// Health seen on the previous owned tick, used to detect damage.
        /// </summary>
        private float _lastHealth;

        /// <summary>
        /// Stays false until ApplyHome finds a non-zero home in the ZDO; until then Tick leaves the
        /// worker to the vanilla AI.
        /// </summary>
        private bool _hasHome;

        // The items the worker is carrying between saves; keeps them across restarts and zone reloads.
        private const string CargoKey = "DW_Cargo";
        /// <summary>
        /// Seconds between SaveCargo calls while this machine owns the worker.
        /// </summary>
        private const float CargoSaveInterval = 1f;
        /// <summary>
        /// Tracks ownership across ticks so that LoadCargo runs once each time this machine gains
        /// ownership.
        /// </summary>
        private bool _wasOwner;
        private float _cargoTimer;
        /// <summary>
        /// Cache of the shared names of every default and random item the humanoid can spawn with;
        /// built on first use.
        /// </summary>
        private HashSet<string> _defaultNames;

        /// <summary>
        /// Supplies the tool prefab, chest needs, round interval and name used throughout the
        /// brain.
        /// </summary>
        internal abstract WorkerRole Role { get; }
        /// <summary>
        /// Returns false when there is no work. The brain then cancels the round without calling
        /// EndRound.
        /// </summary>
        protected abstract bool BeginRound();
        /// <summary>
        /// Returns true when the task drove movement this tick, with the same meaning as Tick's
        /// result.
        /// </summary>
        protected abstract bool RunTask(float dt);

        // ------------------------------------------------------------
        // Registry

        private static readonly Dictionary<GameObject, WorkerBrain> Instances = new Dictionary<GameObject, WorkerBrain>();

        /// <summary>
        /// Finds the brain that registered itself for a game object in Awake.
        /// </summary>
        public static bool TryGet(GameObject go, out WorkerBrain worker)
        {
            return Instances.TryGetValue(go, out worker);
        }

        // ------------------------------------------------------------
        // Services

        protected ZNetView Nview { get; private set; }
        protected Humanoid Humanoid { get; private set; }
        protected Character Character { get; private set; }
        protected MonsterAI Ai { get; private set; }

        /// <summary>
        /// Helpers created in Awake and used by the role's tasks. Logistics reads Home and the
        /// radius through delegates, so it sees the home that ApplyHome sets later.
        /// </summary>
        internal WorkerEquipment Equipment { get; private set; }
        internal WorkerNavigator Navigator { get; private set; }
        internal WorkerLogistics Logistics { get; private set; }
        internal WorkerAnimation Animation { get; private set; }
        internal WorkerSleep Sleep { get; private set; }

        /// <summary>
        /// False before Awake has created Sleep.
        /// </summary>
        public bool IsAsleep => Sleep != null && Sleep.IsAsleep;

        // Tasks defer their next look for work with this instead of the role's interval.
        protected void RetrySoon(float seconds) { _retrySoon = seconds; }

        // Why the brain is idling, shown instead of the status when a round cannot start yet.
        protected string IdleNote { get; set; }

        // ------------------------------------------------------------
        // State

        protected Vector3 Home { get; private set; }
        protected bool InRound { get; private set; }

        public bool IsWorking => InRound;
        /// <summary>
        /// Roles override this to declare which items they consume; CountConsumers relies on it.
        /// </summary>
        internal virtual bool WantsItem(string sharedName) { return false; }

        /// <summary>
        /// Counts registered workers whose home lies within radius of near on the XZ plane and that
        /// want the item, and adds up how many of it they carry. For example, two such workers
        /// carrying 3 and 0 give workers 2 and carried 3.
        /// </summary>
        internal static void CountConsumers(string sharedName, Vector3 near, float radius, out int workers, out int carried)
        {
            workers = 0;
            carried = 0;
            foreach (WorkerBrain brain in Instances.Values)
            {
                // Unity's null check also skips brains whose object has been destroyed.
                if (brain == null || brain.Logistics == null || Utils.DistanceXZ(brain.Home, near) > radius)
                {
                    continue;
                }
                if (brain.WantsItem(sharedName))
                {
                    workers++;
                    carried += brain.Logistics.Carried.CountItems(sharedName);
                }
            }
        }

        /// <summary>
        /// Status text used when there is no IdleNote and it is not night.
        /// </summary>
        protected virtual string IdleStatus() { return "Idle"; }

        // ------------------------------------------------------------
        // Lifecycle

        protected virtual void OnRoundEnded(bool finished) { }

        /// <summary>
        /// Builds the helpers, so Role must already return a usable value here. It also resizes the
        /// inventory from config, delays the first round by FirstRoundDelay and registers the brain
        /// for lookups.
        /// </summary>
        protected virtual void Awake()
        {
            Nview = GetComponent<ZNetView>();
            Humanoid = GetComponent<Humanoid>();
            Character = GetComponent<Character>();
            Ai = GetComponent<MonsterAI>();

            Equipment = new WorkerEquipment(Humanoid, Role.ToolPrefab);
            Navigator = new WorkerNavigator(Ai, Character, Role);
            Logistics = new WorkerLogistics(Humanoid, Navigator, () => Home, () => WorkerConfig.JobRadius.Value + TaskRadiusTolerance);
            Animation = new WorkerAnimation(Character, Role);
            Sleep = new WorkerSleep(Nview, Character, Ai);

            // Inventory size comes from config, overriding the prefab's own size.
            Humanoid.GetInventory().m_width = WorkerConfig.InventoryWidth.Value;
            Humanoid.GetInventory().m_height = WorkerConfig.InventoryHeight.Value;

            _nextRound = Time.time + FirstRoundDelay;
            Instances[gameObject] = this;
        }

        /// <summary>
        /// Reads the home once the network object is set up and takes the current health as the
        /// baseline for damage checks.
        /// </summary>
        protected virtual void Start()
        {
            ApplyHome();
            _lastHealth = Character.GetHealth();
        }

        /// <summary>
        /// Runs after the Animator has updated this frame, so the sleep pose is not overwritten by
        /// animation.
        /// </summary>
        private void LateUpdate()
        {
            Sleep.ApplyPose();
        }

        /// <summary>
        /// Unregisters the brain so lookups never return a destroyed worker.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(gameObject);
        }

        /// <summary>
        /// Rereads the home from the ZDO, for use after a bed has written it.
        /// </summary>
        public void OnBound()
        {
            ApplyHome();
        }

        /// <summary>
        /// Reads the home written by the bed. Vector3.zero means no home yet. On success it moves
        /// MonsterAI's spawn point and wander range to the bed, so vanilla idle wandering stays
        /// inside the job radius.
        /// </summary>
        private void ApplyHome()
        {
            if (Nview == null || !Nview.IsValid())
            {
                return;
            }
            Vector3 home = Nview.GetZDO().GetVec3(WorkerBed.HomeKey, Vector3.zero);
            if (home == Vector3.zero)
            {
                return;
            }
            Home = home;
            _hasHome = true;
            Ai.m_spawnPoint = home;
            Ai.m_randomMoveRange = WorkerConfig.JobRadius.Value;
        }

        // ------------------------------------------------------------
        // Brain

        /// <summary>Drives this tick. Returns true when the worker has taken over movement and the original one must be skipped.</summary>
        public bool Tick(MonsterAI ai, float dt)
        {
            // Only the owner runs the brain. Losing ownership clears _wasOwner so that cargo is
            // reloaded if ownership comes back.
            if (Nview == null || !Nview.IsValid() || !Nview.IsOwner())
            {
                _wasOwner = false;
                return false;
            }
            if (!_wasOwner)
            {
                _wasOwner = true;
                LoadCargo();
            }
            // Cargo is saved once per CargoSaveInterval; SaveCargo writes to the ZDO only when the
            // contents changed.
            _cargoTimer -= dt;
            if (_cargoTimer <= 0f)
            {
                _cargoTimer = CargoSaveInterval;
                SaveCargo();
            }
            if (!_hasHome)
            {
                ApplyHome();
                if (!_hasHome)
                {
                    return false;
                }
            }
            // A false result here means either a pending bed check or a despawn; in both cases
            // vanilla AI handles this tick.
            if (!CheckBelongsToBed(dt))
            {
                return false;
            }

            UpdateThreat(dt);
            // A drop of more than 0.01 since the last tick counts as being hurt. For example, 100
            // to 95 is hurt, while regeneration from 95 to 96 is not.
            bool hurt = Character.GetHealth() < _lastHealth - 0.01f;
            _lastHealth = Character.GetHealth();
            // Night blocks work only when WorkAtNight is off.
            bool night = EnvMan.IsNight() && !WorkerConfig.WorkAtNight.Value;
            bool engaged = ai.GetTargetCreature() != null || ai.GetStaticTarget() != null;

            // Runs every owned tick so a pending weapon restore continues after the round has
            // ended.
            Equipment.Update();

            if (InRound)
            {
                // Threat, damage or night interrupts a round and hands this tick back to the
                // vanilla AI.
                if (_threatened || hurt || night)
                {
                    EndRound(false);
                    return false;
                }
                return RunTask(dt);
            }

            // Shows Resting at night, otherwise the IdleNote, otherwise IdleStatus; a rest note
            // may replace it below.
            SetStatus(night ? "Resting" : IdleNote ?? IdleStatus());

            bool wasAsleep = Sleep.IsAsleep;
            // While awake, being engaged or alerted counts as danger. While asleep, only a threat
            // or damage wakes the worker.
            bool danger = _threatened || hurt || (!wasAsleep && (engaged || ai.IsAlerted()));
            if (night && !danger)
            {
                string restNote;
                // When Rest returns true, resting drives movement this tick.
                if (Sleep.Rest(dt, BedId, out restNote))
                {
                    SetStatus(restNote);
                    return true;
                }
            }
            else
            {
                WorkerBed bed = WorkerBed.FindLoaded(BedId);
                // Wakes at the bed if it is loaded, otherwise at Vector3.zero.
                Sleep.WakeUp(bed != null ? bed.transform.position : Vector3.zero);
            }

            // Any threat, damage, target or alert leaves fighting or fleeing to the vanilla AI.
            if (_threatened || hurt || engaged || ai.IsAlerted())
            {
                return false;
            }

            if (!night && Time.time >= _nextRound)
            {
                // If a needed chest is missing, the IdleNote set by ChestsReady stays shown and
                // the worker only keeps to its area.
                if (!ChestsReady())
                {
                    return Leash(dt);
                }
                IdleNote = null;
                // InRound is set before BeginRound runs. A failed start is undone here without
                // EndRound, so OnRoundEnded is not called. For example, RetrySoon(5) with a
                // 60-second interval means the next try comes in 5 seconds, not 60.
                InRound = true;
                if (!BeginRound())
                {
                    InRound = false;
                    _nextRound = Time.time + (_retrySoon > 0f ? _retrySoon : Role.Interval.Value);
                    _retrySoon = 0f;
                    return false;
                }
                return RunTask(dt);
            }

            // Outside round time the worker only keeps to its area.
            return Leash(dt);
        }

        /// <summary>
        /// Schedules the next round one full interval away, stops moving and releases the tool,
        /// which starts restoring stashed weapons. Then it calls the role hook; finished is false
        /// when Tick interrupted the round.
        /// </summary>
        protected void EndRound(bool finished)
        {
            InRound = false;
            _nextRound = Time.time + Role.Interval.Value;
            Ai.StopMoving();
            Equipment.ReleaseTool();
            OnRoundEnded(finished);
            DvergrWorkersPlugin.Log.LogInfo(Role.Name + " round " + (finished ? "finished" : "interrupted"));
        }

        /// <summary>
        /// Checks the chest kinds the role's flags ask for. Input is checked first, so with both
        /// missing the note asks for an input chest.
        /// </summary>
        private bool ChestsReady()
        {
            ChestUse use = Role.Chests;
            if ((use & ChestUse.Input) != 0 && !Logistics.HasChest(ChestKind.Input))
            {
                IdleNote = "Needs an input chest nearby";
                return false;
            }
            if ((use & ChestUse.Output) != 0 && !Logistics.HasChest(ChestKind.Output))
            {
                IdleNote = "Needs an output chest nearby";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false while the worker is within radius plus LeashTolerance of home on the XZ
        /// plane. With a radius of 20 it pulls back only beyond 23, moving toward home with an
        /// arrival distance of 10.
        /// </summary>
        private bool Leash(float dt)
        {
            float radius = WorkerConfig.JobRadius.Value;
            float dist = Utils.DistanceXZ(transform.position, Home);
            if (dist <= radius + LeashTolerance)
            {
                return false;
            }
            SetStatus("Heading back to bed");
            Ai.MoveTo(dt, Home, radius * 0.5f, false);
            return true;
        }

        /// <summary>
        /// Same bound as the chest search: the job radius plus TaskRadiusTolerance, measured on the
        /// XZ plane.
        /// </summary>
        protected bool InJobArea(Vector3 point)
        {
            return Utils.DistanceXZ(point, Home) <= WorkerConfig.JobRadius.Value + TaskRadiusTolerance;
        }

        /// <summary>
        /// Scans at most twice a second and keeps the result between scans. Any living enemy closer
        /// than ThreatRadius, in 3D distance, sets _threatened and ends the scan.
        /// </summary>
        private void UpdateThreat(float dt)
        {
            _threatTimer -= dt;
            if (_threatTimer > 0f)
            {
                return;
            }
            _threatTimer = 0.5f;
            _threatened = false;
            float radius = WorkerConfig.ThreatRadius.Value;
            foreach (Character other in Character.GetAllCharacters())
            {
                if (other == Character || other.IsDead())
                {
                    continue;
                }
                if (BaseAI.IsEnemy(Character, other) && Vector3.Distance(other.transform.position, transform.position) < radius)
                {
                    _threatened = true;
                    return;
                }
            }
        }

        /// <summary>
        /// One Dvergr is bound to one bed: workers without a bed, duplicate workers of the same bed
        /// and workers whose bed is gone despawn.
        /// </summary>
        private bool CheckBelongsToBed(float dt)
        {
            // Returns true between checks so the rest of Tick runs as usual.
            _bedCheckTimer -= dt;
            if (_bedCheckTimer > 0f)
            {
                return true;
            }
            // Checked every few seconds; a missing bed must stay missing over several checks.
            _bedCheckTimer = FirstRoundDelay;

            // An empty bed id means no bed was ever bound.
            string bedId = BedId;
            if (bedId.Length == 0)
            {
                return Despawn("worker without a bed");
            }
            // Of two brains sharing a bed, only the one that is not older despawns, so one worker
            // remains.
            foreach (WorkerBrain brain in Instances.Values)
            {
                if (brain != this && brain.BedId == bedId && brain.IsOlderThan(this))
                {
                    return Despawn("duplicate worker");
                }
            }
            // A missing bed counts only while the home zone is loaded, so unloaded terrain is not
            // taken as a removed bed. Three misses in a row, ten seconds apart, despawn the
            // worker.
            if (!WorkerBed.IsLoaded(bedId) && ZoneSystem.instance.IsZoneLoaded(Home))
            {
                if (++_bedMissingChecks >= 3)
                {
                    return Despawn("bed removed");
                }
            }
            else
            {
                _bedMissingChecks = 0;
            }
            return true;
        }

        /// <summary>
        /// Drops cargo and removes the tool before destroying the network object. It returns false
        /// so callers hand the tick to vanilla AI.
        /// </summary>
        private bool Despawn(string reason)
        {
            DvergrWorkersPlugin.Log.LogInfo("Despawning " + Role.Name + " Dvergr: " + reason);
            DropCargo();
            Equipment.Discard();
            ZNetScene.instance.Destroy(gameObject);
            return false;
        }

        // ------------------------------------------------------------
        // Items the worker carries besides its own gear

        /// <summary>The role's own tool and the Dvergr's default clothing and weapons are never cargo.</summary>
        private bool IsCargo(ItemDrop.ItemData item)
        {
            // Equipped items and items without a drop prefab are never cargo.
            if (item == null || item.m_equipped || item.m_dropPrefab == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(Role.ToolPrefab) && item.m_dropPrefab.name == Role.ToolPrefab)
            {
                return false;
            }
            // Matches by shared name, so any item sharing a name with a default item is also left
            // out.
            return !DefaultItemNames().Contains(item.m_shared.m_name);
        }

        /// <summary>
        /// Collects item names from every default, random weapon, armor, shield, set and
        /// random-item prefab. Null prefabs and prefabs without ItemDrop are skipped.
        /// </summary>
        private HashSet<string> DefaultItemNames()
        {
            if (_defaultNames != null)
            {
                return _defaultNames;
            }
            _defaultNames = new HashSet<string>();
            List<GameObject> defaults = new List<GameObject>();
            defaults.AddRange(Humanoid.m_defaultItems);
            defaults.AddRange(Humanoid.m_randomWeapon);
            defaults.AddRange(Humanoid.m_randomArmor);
            defaults.AddRange(Humanoid.m_randomShield);
            foreach (Humanoid.ItemSet set in Humanoid.m_randomSets)
            {
                defaults.AddRange(set.m_items);
            }
            foreach (Humanoid.RandomItem random in Humanoid.m_randomItems)
            {
                defaults.Add(random.m_prefab);
            }
            foreach (GameObject prefab in defaults)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null)
                {
                    _defaultNames.Add(drop.m_itemData.m_shared.m_name);
                }
            }
            return _defaultNames;
        }

        /// <summary>
        /// Returns a new list, so callers may remove the returned items from the inventory while
        /// looping.
        /// </summary>
        private List<ItemDrop.ItemData> CargoItems()
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in Humanoid.GetInventory().GetAllItems())
            {
                if (IsCargo(item))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// Stores each cargo stack as prefab|stack|quality, joined with semicolons, for example
        /// "A|5|1;B|2|3". An empty inventory stores an empty string.
        /// </summary>
        private void SaveCargo()
        {
            List<string> parts = new List<string>();
            foreach (ItemDrop.ItemData item in CargoItems())
            {
                parts.Add(item.m_dropPrefab.name + "|" + item.m_stack + "|" + item.m_quality);
            }
            string saved = string.Join(";", parts.ToArray());
            if (saved != _savedCargo)
            {
                _savedCargo = saved;
                Nview.GetZDO().Set(CargoKey, saved);
            }
        }

        /// <summary>
        /// First removes the cargo currently held, so the inventory matches the save instead of
        /// adding to it. Entries with an unknown prefab or an unreadable stack are skipped.
        /// </summary>
        private void LoadCargo()
        {
            Inventory inventory = Humanoid.GetInventory();
            foreach (ItemDrop.ItemData item in CargoItems())
            {
                inventory.RemoveItem(item);
            }
            _savedCargo = Nview.GetZDO().GetString(CargoKey, "");
            if (_savedCargo.Length == 0)
            {
                return;
            }
            foreach (string entry in _savedCargo.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = entry.Split(new[] { '|' });
                GameObject prefab = parts.Length >= 2 ? ObjectDB.instance.GetItemPrefab(parts[0]) : null;
                int stack;
                if (prefab == null || !int.TryParse(parts[1], out stack))
                {
                    continue;
                }
                int maxStack = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
                // Splits large counts into stacks no larger than the prefab's maximum. For
                // example, 120 with a maximum of 50 adds 50, 50 and 20.
                while (stack > 0)
                {
                    int add = Math.Min(stack, maxStack);
                    ItemDrop.ItemData added = inventory.AddItem(prefab, add);
                    // The saved quality is given back to each stack.
                    int quality;
                    // Entries without a readable quality keep the quality AddItem gave.
                    if (added != null && parts.Length >= 3 && int.TryParse(parts[2], out quality))
                    {
                        added.m_quality = quality;
                    }
                    stack -= add;
                }
            }
            DvergrWorkersPlugin.Log.LogInfo(Role.Name + " Dvergr is carrying its saved items again");
        }

        /// <summary>Carried items are dropped on the ground where the worker stands.</summary>
        internal void DropCargo()
        {
            // Only the owner drops cargo, since only the owner's inventory and ZDO are
            // authoritative.
            if (Nview == null || !Nview.IsValid() || !Nview.IsOwner())
            {
                return;
            }
            Inventory inventory = Humanoid.GetInventory();
            int dropped = 0;
            foreach (ItemDrop.ItemData item in CargoItems())
            {
                // Each stack appears half a unit up, scattered by up to 0.3 and given a random
                // yaw.
                Vector3 pos = transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
                ItemDrop.DropItem(item, item.m_stack, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                inventory.RemoveItem(item);
                dropped++;
            }
            // Clearing the saved cargo keeps a later LoadCargo from restoring what was dropped.
            _savedCargo = "";
            Nview.GetZDO().Set(CargoKey, "");
            if (dropped > 0)
            {
                DvergrWorkersPlugin.Log.LogInfo(Role.Name + " Dvergr dropped " + dropped + " carried stack(s)");
            }
        }


        /// <summary>
        /// The last cargo string read from or written to the ZDO; SaveCargo compares against it to
        /// skip writes that change nothing.
        /// </summary>
        private string _savedCargo = "";

        // ------------------------------------------------------------
        // Worker identity and lookups

        internal string BedId
        {
            get
            {
                // Empty when the network object is invalid or no bed id was stored.
                return Nview != null && Nview.IsValid() ? Nview.GetZDO().GetString(WorkerBed.BedIdKey, "") : "";
            }
        }

        private long Born
        {
            get
            {
                // A worker without a stored birth value counts as the youngest.
                return Nview.GetZDO().GetLong(WorkerBed.BornKey, long.MaxValue);
            }
        }

        private bool IsOlderThan(WorkerBrain other)
        {
            long born = Born;
            long otherBorn = other.Born;
            // The smaller birth value is older. Ties fall back to instance id, so of any two
            // different brains exactly one is older.
            return born != otherBorn ? born < otherBorn : GetInstanceID() < other.GetInstanceID();
        }

        public static bool IsLoaded(string bedId)
        {
            return FindLoaded(bedId) != null;
        }

        /// <summary>
        /// Returns the first registered brain bound to the bed, or null for an empty id or no
        /// match.
        /// </summary>
        public static WorkerBrain FindLoaded(string bedId)
        {
            if (bedId.Length == 0)
            {
                return null;
            }
            foreach (WorkerBrain brain in Instances.Values)
            {
                if (brain != null && brain.BedId == bedId)
                {
                    return brain;
                }
            }
            return null;
        }

        /// <summary>
        /// Local copy of the last status written, used to skip writing the same value again.
        /// </summary>
        private string _status = "";

        public string GetStatus()
        {
            // Reads the status from the ZDO, so non-owners see what the owner set. It falls back
            // to Idle.
            return Nview != null && Nview.IsValid() ? Nview.GetZDO().GetString(WorkerBed.StatusKey, "Idle") : "Idle";
        }

        /// <summary>
        /// Writes only on change. It needs a valid network object, since Nview's ZDO is used
        /// without a check.
        /// </summary>
        protected void SetStatus(string status)
        {
            if (status == _status)
            {
                return;
            }
            _status = status;
            Nview.GetZDO().Set(WorkerBed.StatusKey, status);
        }
    }
}
