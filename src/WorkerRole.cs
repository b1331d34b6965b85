/*
 * Describes each worker role once as a WorkerRole instance and keeps all of them in the
 * WorkerRoles registry. A role carries its prefab name stem, display title, brain type, tool,
 * chest use and the shared item names it produces, and derives its bed, worker and prefab names
 * from these. Each role's timing and reach come from BepInEx config once BindConfig has run.
 * Lookup by name and the nearby-production check both scan the All list.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DvergrWorkers
{
    // What a worker does, described once.
    //
    // A role is an instance, and anything written about "all of them" reads the registry.
    internal sealed class WorkerRole
    {
        /// <summary>
        /// Also the config section name in BindConfig and the exact key that Get compares against,
        /// so renaming a role moves its settings and its prefabs.
        /// </summary>
        public string Name;                  // bed and worker prefab suffix, and the display name fallback
        public string BedDescription;
        public Type BrainType;
        public string ToolPrefab;
        /// <summary>
        /// Flags: Both is Input and Output together, and the default None means the role uses no
        /// chests.
        /// </summary>
        public ChestUse Chests = ChestUse.None;

        // What the worker puts in place of the role's name in the things it says.
        public string DisplayName;

        /// <summary>
        /// Falls back to Name when no DisplayName is set: TreeFarmer gives "Tree Farmer Bed" and
        /// "Tree Farmer Dvergr", while Repair gives "Repair Bed" and "Repair Dvergr".
        /// </summary>
        public string Title => DisplayName ?? Name;
        public string BedName => Title + " Bed";
        public string WorkerName => Title + " Dvergr";

        // Items the role exists to make or deliver, as the shared item names.
        public HashSet<string> Produces = new HashSet<string>();

        /// <summary>
        /// Built from Name, never the display title, plus the chosen variant's suffix from
        /// WorkerPrefabs.Variants; a variant outside that list throws. For Name "TreeFarmer" the
        /// stem is "DW_TreeFarmerDvergr".
        /// </summary>
        public string WorkerPrefabFor(int variant)
        {
            return "DW_" + Name + "Dvergr" + WorkerPrefabs.Variants[variant].Suffix;
        }

        /// <summary>
        /// Also uses Name, so TreeFarmer's bed prefab is "DW_TreeFarmerBed" even though its BedName
        /// shows "Tree Farmer Bed".
        /// </summary>
        public string BedPrefab => "DW_" + Name + "Bed";

        // Seconds between task rounds.
        public float DefaultInterval = 60f;
        /// <summary>
        /// Null until BindConfig has run; read .Value for the current, range-clamped setting.
        /// </summary>
        public ConfigEntry<float> Interval { get; private set; }

        // How close the worker must get to a target before working on it.
        public float DefaultReach = 6f;
        public ConfigEntry<float> Reach { get; private set; }

        /// <summary>
        /// Creates or loads two entries in a section named after the role; the defaults are read
        /// here, so DefaultInterval and DefaultReach must be set before this call to take effect.
        /// </summary>
        public void BindConfig(ConfigFile config)
        {
            // Values outside 5 to 1800 seconds are clamped by the acceptable range, so a
            // configured 2 becomes 5.
            Interval = config.Bind(Name, "TaskInterval", DefaultInterval,
                new ConfigDescription("Seconds between task rounds.",
                    new AcceptableValueRange<float>(5f, 1800f)));
            Reach = config.Bind(Name, "ReachDistance", DefaultReach,
                new ConfigDescription("How close (metres) the worker must get to a target before working on it.",
                    new AcceptableValueRange<float>(1.5f, 12f)));
        }
    }

    internal static class WorkerRoles
    {
        /// <summary>
        /// Leaves Chests at None and Produces empty, and keeps the default 60-second interval.
        /// </summary>
        public static readonly WorkerRole Repair = new WorkerRole
        {
            Name = "Repair",
            BedDescription = "A bed for a Dvergr repairman that fixes and maintains the base.",
            BrainType = typeof(RepairWorker),
            ToolPrefab = "Hammer",
            DefaultReach = 6f,
        };

        public static readonly WorkerRole Woodcutter = new WorkerRole
        {
            Name = "Woodcutter",
            BedDescription = "A bed for a Dvergr woodcutter that fells trees and stores the wood in chests.",
            BrainType = typeof(WoodcutterWorker),
            ToolPrefab = "AxeIron",
            Chests = ChestUse.Output,
            Produces = new HashSet<string>
                { "$item_wood", "$item_finewood", "$item_corewood", "$item_elderbark",
                  "$item_yggdrasilwood", "$item_resin", "$item_feathers" },
            DefaultInterval = 90f,
            DefaultReach = 2.5f,
        };

        public static readonly WorkerRole Blacksmith = new WorkerRole
        {
            Name = "Blacksmith",
            BedDescription = "A bed for a Dvergr blacksmith that tends to nearby charcoal kilns, smelters and blast furnaces.",
            BrainType = typeof(BlacksmithWorker),
            Chests = ChestUse.Both,
            Produces = new HashSet<string>
                { "$item_coal", "$item_copper", "$item_tin", "$item_bronze",
                  "$item_iron", "$item_silver", "$item_blackmetal", "$item_flametal" },
            DefaultInterval = 60f,
            DefaultReach = 3f,
        };

        /// <summary>
        /// Produces nothing, so IsProducedNearby never counts a refueler bed.
        /// </summary>
        public static readonly WorkerRole Refueler = new WorkerRole
        {
            Name = "Refueler",
            BedDescription = "A bed for a Dvergr refueler that keeps nearby torches, fires and braziers burning.",
            BrainType = typeof(RefuelerWorker),
            ToolPrefab = "Lantern",
            Chests = ChestUse.Input,
            DefaultInterval = 60f,
            DefaultReach = 3f,
        };

        public static readonly WorkerRole Farmer = new WorkerRole
        {
            Name = "Farmer",
            BedDescription = "A bed for a Dvergr farmer that plants and harvests crops.",
            BrainType = typeof(FarmerWorker),
            ToolPrefab = "Cultivator",
            Chests = ChestUse.Both,
            Produces = new HashSet<string>
            {
                "$item_carrot", "$item_turnip", "$item_onion", "$item_flax", "$item_barley",
                "$item_carrotseeds", "$item_turnipseeds", "$item_onionseeds",
                "$item_jotunpuffs", "$item_magecap",
            },
            DefaultInterval = 120f,
            DefaultReach = 2.5f,
        };

        /// <summary>
        /// The only role with a DisplayName, which adds the space in its shown names.
        /// </summary>
        public static readonly WorkerRole TreeFarmer = new WorkerRole
        {
            Name = "TreeFarmer",
            DisplayName = "Tree Farmer",
            BedDescription = "A bed for a Dvergr tree farmer that plants tree saplings.",
            BrainType = typeof(TreeFarmerWorker),
            ToolPrefab = "Cultivator",
            Chests = ChestUse.Input,
            DefaultInterval = 180f,
            DefaultReach = 2.5f,
        };

        public static readonly WorkerRole Barley = new WorkerRole
        {
            Name = "Barley",
            BedDescription = "A bed for a Dvergr miller that keeps nearby windmills fed with barley and delivers the flour.",
            BrainType = typeof(BarleyWorker),
            Chests = ChestUse.Both,
            Produces = new HashSet<string> { "$item_barleyflour" },
            DefaultInterval = 60f,
            DefaultReach = 3f,
        };

        public static readonly WorkerRole Flax = new WorkerRole
        {
            Name = "Flax",
            BedDescription = "A bed for a Dvergr spinner that keeps nearby spinning wheels fed with flax and delivers the linen thread.",
            BrainType = typeof(FlaxWorker),
            Chests = ChestUse.Both,
            Produces = new HashSet<string> { "$item_linenthread" },
            DefaultInterval = 60f,
            DefaultReach = 3f,
        };

        public static readonly WorkerRole Eitr = new WorkerRole
        {
            Name = "Eitr",
            BedDescription = "A bed for a Dvergr eitr refiner that keeps nearby eitr refineries fed with sap and soft tissue and delivers the eitr.",
            BrainType = typeof(EitrWorker),
            Chests = ChestUse.Both,
            Produces = new HashSet<string> { "$item_eitr" },
            DefaultInterval = 60f,
            DefaultReach = 3f,
        };

        /// <summary>
        /// Fixed order of every role; Get and IsProducedNearby scan it front to back, so a role
        /// missing from this list is invisible to both.
        /// </summary>
        public static readonly IReadOnlyList<WorkerRole> All = new List<WorkerRole>
        {
            Repair, Woodcutter, Blacksmith, Refueler, Farmer, TreeFarmer, Barley, Flax, Eitr,
        };

        // True if any role that produces this item has a bed within the radius of the point.
        public static bool IsProducedNearby(string sharedName, Vector3 point, float radius)
        {
            // The set lookup runs first, so the bed search only happens for roles that produce the
            // item; for "$item_eitr" only the Eitr role's beds are searched.
            foreach (var role in All)
                if (role.Produces.Contains(sharedName) && WorkerBed.HasBedNearby(role, point, radius))
                    return true;
            return false;
        }

        /// <summary>
        /// Case-sensitive match on Name, not Title, so "Tree Farmer" returns null while
        /// "TreeFarmer" finds the role.
        /// </summary>
        public static WorkerRole Get(string name)
        {
            foreach (var role in All)
                if (role.Name == name)
                    return role;
            return null;
        }
    }
}
