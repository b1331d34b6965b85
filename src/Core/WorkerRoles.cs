/*
 * A static table of every worker role, giving its brain type, tool, chest use, produced item names
 * and default interval and reach. Each role is one shared instance: beds resolve theirs from a
 * stored name through Get, and WorkerBed compares roles by reference. IsProducedNearby pairs each
 * role's Produces set with WorkerBed.HasBedNearby, telling whether a loaded bed of a producing
 * role stands within range.
 */
namespace DvergrWorkers.Core;

using System;
using System.Collections.Generic;
using DvergrWorkers.Logistics;
using DvergrWorkers.Roles.Collector;
using DvergrWorkers.Roles.Farmer;
using DvergrWorkers.Roles.MachineTender;
using DvergrWorkers.Roles.Refueler;
using DvergrWorkers.Roles.Repair;
using DvergrWorkers.Roles.TreeFarmer;
using DvergrWorkers.Roles.Woodcutter;
using UnityEngine;

/// The role-specific facts. Every job's code is in its subfolder.
internal static class WorkerRoles
{
    /// <summary>
    /// Repair sets no chests and no Produces; IsProducedNearby still calls Produces.Contains on it,
    /// as on every role.
    /// </summary>
    public static readonly WorkerRole Repair = new()
    {
        Name = "Repair",
        BrainType = typeof(RepairWorker),
        ToolPrefab = "Hammer",
        DefaultReach = 6.0f,
    };

    public static readonly WorkerRole Woodcutter = new()
    {
        Name = "Woodcutter",
        BrainType = typeof(WoodcutterWorker),
        ToolPrefab = "AxeIron",
        Chests = ChestUse.Output,
        Produces = new HashSet<string>
        {
            "$item_wood", "$item_finewood", "$item_corewood",
            "$item_elderbark", "$item_yggdrasilwood",
            "$item_resin", "$item_feathers",
        },
        DefaultInterval = 90.0f,
        DefaultReach = 2.5f,
    };

    /// <summary>
    /// Blacksmith sets no ToolPrefab, unlike the roles above it.
    /// </summary>
    public static readonly WorkerRole Blacksmith = new()
    {
        Name = "Blacksmith",
        BrainType = typeof(BlacksmithWorker),
        Chests = ChestUse.Both,
        Produces = new HashSet<string>
        {
            "$item_coal",
            "$item_copper", "$item_tin", "$item_bronze",
            "$item_iron", "$item_silver",
            "$item_blackmetal", "$item_flametal",
        },
        DefaultInterval = 60.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Refueler = new()
    {
        Name = "Refueler",
        BrainType = typeof(RefuelerWorker),
        ToolPrefab = "Lantern",
        Chests = ChestUse.Input,
        DefaultInterval = 60.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Farmer = new()
    {
        Name = "Farmer",
        BrainType = typeof(FarmerWorker),
        ToolPrefab = "Cultivator",
        Chests = ChestUse.Both,
        Produces = new HashSet<string>
        {
            "$item_carrot", "$item_turnip", "$item_onion",
            "$item_flax", "$item_barley",
            "$item_carrotseeds", "$item_turnipseeds", "$item_onionseeds",
            "$item_jotunpuffs", "$item_magecap",
        },
        DefaultInterval = 120.0f,
        DefaultReach = 2.5f,
    };

    /// <summary>
    /// DisplayName differs from Name here, but Get and the beds' RoleName match on Name.
    /// </summary>
    public static readonly WorkerRole TreeFarmer = new()
    {
        Name = "TreeFarmer",
        DisplayName = "Tree Farmer",
        BrainType = typeof(TreeFarmerWorker),
        ToolPrefab = "Cultivator",
        Chests = ChestUse.Input,
        DefaultInterval = 180.0f,
        DefaultReach = 2.5f,
    };

    /// <summary>
    /// Produces holds item shared names such as $item_barleyflour, matched exactly against the name
    /// given to IsProducedNearby.
    /// </summary>
    public static readonly WorkerRole Barley = new()
    {
        Name = "Barley",
        BrainType = typeof(BarleyWorker),
        Chests = ChestUse.Both,
        Produces = new HashSet<string> { "$item_barleyflour" },
        DefaultInterval = 60.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Flax = new()
    {
        Name = "Flax",
        BrainType = typeof(FlaxWorker),
        Chests = ChestUse.Both,
        Produces = new HashSet<string> { "$item_linenthread" },
        DefaultInterval = 60.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Eitr = new()
    {
        Name = "Eitr",
        BrainType = typeof(EitrWorker),
        Chests = ChestUse.Both,
        Produces = new HashSet<string> { "$item_eitr" },
        DefaultInterval = 60.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Frost = new()
    {
        Name = "Frost",
        BrainType = typeof(FrostWorker),
        Chests = ChestUse.Both,
        Produces = new HashSet<string> { "$item_frozenfuel" },
        DefaultInterval = 60.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Mead = new()
    {
        Name = "Mead",
        BrainType = typeof(MeadWorker),
        Chests = ChestUse.Both,
        DefaultInterval = 120.0f,
        DefaultReach = 3.0f,
    };

    public static readonly WorkerRole Beekeeper = new()
    {
        Name = "Beekeeper",
        BrainType = typeof(BeekeeperWorker),
        Chests = ChestUse.Output,
        Produces = new HashSet<string> { "$item_honey" },
        DefaultInterval = 300.0f,
        DefaultReach = 3.0f,
    };

    /// <summary>
    /// The order in which Get and IsProducedNearby search the roles; the names are all distinct, so
    /// the first match is the only one.
    /// </summary>
    public static readonly IReadOnlyList<WorkerRole> All =
    [
        Repair, Woodcutter, Blacksmith, Refueler, Farmer, TreeFarmer,
        Barley, Flax, Eitr, Frost, Mead, Beekeeper,
    ];

    /// <summary>
    /// Returns null for an unknown name; WorkerBed.Role uses the result without a null check.
    /// </summary>
    public static WorkerRole? Get(string name)
    {
        // A case-sensitive exact match on Name.
        foreach (var role in All) { if (role.Name == name) { return role; } }
        return null;
    }

    /// Whether a bed of a role that produces this item stands within the
    /// radius of the point.
    public static bool IsProducedNearby(string sharedName, Vector3 point, float radius)
    {
        // Returns on the first role that both produces the item and has a loaded bed in range, so
        // beds of roles that do not produce it are never searched.
        foreach (var role in All)
        {
            if (role.Produces.Contains(sharedName) &&
                DvergrWorkers.Beds.WorkerBed.HasBedNearby(role, point, radius))
            {
                return true;
            }
        }
        return false;
    }
}
