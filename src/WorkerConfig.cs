/*
 * Holds the mod's settings as static BepInEx config entries, filled by one Bind call that the
 * plugin makes in Awake before patches or prefabs are set up. General worker settings come first,
 * then idle-wander and finder settings, then each role binds its own section. Last come
 * role-specific entries, filed under each role's Name as the section. Until Bind runs, every field
 * here is null.
 */
using System;
using BepInEx.Configuration;
using DvergrWorkers.Core;
using Jotunn.Configs;

namespace DvergrWorkers
{
    internal static class WorkerConfig
    {
        public static ConfigEntry<float> JobRadius;
        public static ConfigEntry<float> RespawnDelay;
        public static ConfigEntry<float> ThreatRadius;
        public static ConfigEntry<int> TreesPerRound;
        public static ConfigEntry<int> StumpsPerRound;
        public static ConfigEntry<bool> TakeFromOutputChests;
        /// <summary>
        /// Read through Value on every Room call in RefuelerWorker, so a changed fraction applies
        /// at the next check.
        /// </summary>
        public static ConfigEntry<float> RefuelBelow;
        public static ConfigEntry<int> SeedReserve;
        public static ConfigEntry<int> PlantsPerTrip;
        public static ConfigEntry<int> MaxTrees;
        public static ConfigEntry<int> TreesPerTrip;
        public static ConfigEntry<float> TreeBuildingClearance;
        public static ConfigEntry<bool> WorkAtNight;
        public static ConfigEntry<int> InventoryWidth;
        public static ConfigEntry<int> InventoryHeight;
        public static ConfigEntry<float> ThreatRetryDelay;
        public static ConfigEntry<float> GroundPickupRadius;
        public static ConfigEntry<float> WanderPauseMin;
        public static ConfigEntry<float> WanderPauseMax;
        public static ConfigEntry<float> PersonalSpace;
        public static ConfigEntry<float> WanderRadius;
        public static ConfigEntry<float> FinderArriveDistance;
        public static ConfigEntry<float> FinderTimeout;
        public static ConfigEntry<bool> FinderTrail;
        public static ConfigEntry<bool> FinderGlow;
        public static ConfigEntry<bool> FarmerPlantsLooseSeeds;
        public static ConfigEntry<bool> TreeFarmerPlantsLooseSeeds;
        public static ConfigEntry<float> TreeLooseSeedRadius;

        /// <summary>
        /// A description for a setting the server enforces on its clients.
        /// </summary>
        public static ConfigDescription Synced(string description, AcceptableValueBase acceptableValues)
        {
            // Wraps the text and range with Jotunn's ConfigurationManagerAttributes marked
            // IsAdminOnly, the flag Jotunn uses to sync an entry from the server and lock it for
            // non-admins.
            return new ConfigDescription(description, acceptableValues,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        public static void Bind(ConfigFile config)
        {
            // Values set outside an AcceptableValueRange are clamped to the nearest bound by
            // BepInEx, so a JobRadius of 150 reads as 100.
            JobRadius = config.Bind("Workers", "JobRadius", 30f, new ConfigDescription(
                "Workers wander and perform tasks within this distance (metres) of their bed. A small tolerance is added for tasks.",
                new AcceptableValueRange<float>(5f, 100f), Array.Empty<object>()));
            RespawnDelay = config.Bind("Workers", "RespawnDelay", 30f, new ConfigDescription(
                "Seconds after a worker is lost before its bed spawns a replacement.",
                new AcceptableValueRange<float>(1f, 600f), Array.Empty<object>()));
            ThreatRadius = config.Bind("Workers", "ThreatRadius", 25f, new ConfigDescription(
                "Workers drop their task and defend themselves if an enemy comes within this distance (metres).",
                new AcceptableValueRange<float>(5f, 80f), Array.Empty<object>()));
            // Entries bound with a plain description string carry no range and accept any value of
            // their type.
            WorkAtNight = config.Bind("Workers", "WorkAtNight", false,
                "If false, workers rest at night and only work in daylight.");
            TakeFromOutputChests = config.Bind("Workers", "TakeFromOutputChests", true,
                "Let workers take items from output chests when another worker nearby produces them, e.g. the blacksmith taking the woodcutter's wood. Other items in output chests are never touched.");
            // The default inventory is 8 by 4, or 32 slots; the largest allowed, 12 by 8, holds
            // 96.
            InventoryWidth = config.Bind("Workers", "InventoryWidth", 8, new ConfigDescription(
                "Columns in a worker's own inventory.",
                new AcceptableValueRange<int>(1, 12), Array.Empty<object>()));
            InventoryHeight = config.Bind("Workers", "InventoryHeight", 4, new ConfigDescription(
                "Rows in a worker's own inventory.",
                new AcceptableValueRange<int>(1, 8), Array.Empty<object>()));
            ThreatRetryDelay = config.Bind("Workers", "ThreatRetryDelay", 30f, new ConfigDescription(
                "Seconds a worker waits before starting a new round after a threat interrupted one.",
                new AcceptableValueRange<float>(5f, 600f), Array.Empty<object>()));
            // Zero turns picking up items lying by a machine or fire off.
            GroundPickupRadius = config.Bind("Workers", "GroundPickupRadius", 4f, new ConfigDescription(
                "Workers pick up matching items lying within this distance (metres) of the piece they tend. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 15f), Array.Empty<object>()));
            WanderPauseMin = config.Bind("Workers", "WanderPauseMin", 3f, new ConfigDescription(
                "Shortest pause (seconds) an idle worker makes between two short walks.",
                new AcceptableValueRange<float>(0.5f, 120f), Array.Empty<object>()));
            WanderPauseMax = config.Bind("Workers", "WanderPauseMax", 10f, new ConfigDescription(
                "Longest pause (seconds) an idle worker makes between two short walks.",
                new AcceptableValueRange<float>(0.5f, 300f), Array.Empty<object>()));
            PersonalSpace = config.Bind("Workers", "PersonalSpace", 2f, new ConfigDescription(
                "An idle worker steps away from a player who comes closer than this (metres).",
                new AcceptableValueRange<float>(0.5f, 10f), Array.Empty<object>()));
            WanderRadius = config.Bind("Workers", "WanderRadius", 10f, new ConfigDescription(
                "Idle workers loiter within this distance (metres) of their bed, never beyond the job radius.",
                new AcceptableValueRange<float>(2f, 100f), Array.Empty<object>()));
            // Finder entries go under a separate Finder section, with keys that drop the prefix
            // their field names use.
            FinderArriveDistance = config.Bind("Finder", "ArriveDistance", 4f, new ConfigDescription(
                "Showing the way to a worker ends once the player is this close (metres).",
                new AcceptableValueRange<float>(1f, 30f), Array.Empty<object>()));
            FinderTimeout = config.Bind("Finder", "Timeout", 120f, new ConfigDescription(
                "Seconds after which showing the way stops on its own. 0 means no limit.",
                new AcceptableValueRange<float>(0f, 1800f), Array.Empty<object>()));
            FinderTrail = config.Bind("Finder", "Trail", true,
                "Lay a trail on the ground from the player to the worker while showing the way.");
            FinderGlow = config.Bind("Finder", "Glow", true,
                "Make the worker glow while showing the way to it.");

            // Roles bind their own sections before the entries below, which reuse those section
            // names, so WorkerRoles.All must already be populated when Bind runs.
            foreach (WorkerRole role in WorkerRoles.All)
            {
                role.BindConfig(config);
            }

            // With the default 0.6, a fire of max fuel 10 is topped up once its fuel is at or
            // below 6; at 5.5, Room gives floor(4.5) = 4 units.
            RefuelBelow = config.Bind(WorkerRoles.Refueler.Name, "RefuelBelow", 0.6f, new ConfigDescription(
                "A fire is topped up once its fuel falls to this fraction of its maximum.",
                new AcceptableValueRange<float>(0.1f, 1f), Array.Empty<object>()));
            // At 0, ingredients are planted only once a crop has no seeds left.
            SeedReserve = config.Bind(WorkerRoles.Farmer.Name, "SeedReserve", 4, new ConfigDescription(
                "The farmer plants raw ingredients (a carrot, a turnip...) to make more seeds once a crop's seeds fall to this many or fewer.",
                new AcceptableValueRange<int>(0, 50), Array.Empty<object>()));
            PlantsPerTrip = config.Bind(WorkerRoles.Farmer.Name, "PlantsPerTrip", 8, new ConfigDescription(
                "How many of one crop the farmer plants before moving on to the next, which keeps the crops evenly mixed.",
                new AcceptableValueRange<int>(1, 50), Array.Empty<object>()));
            FarmerPlantsLooseSeeds = config.Bind(WorkerRoles.Farmer.Name, "PlantsLooseSeeds", true,
                "The farmer also plants seeds and raw ingredients lying loose on cultivated ground in its area.");
            // Because wild trees count, an area already holding 40 trees at the default gets no
            // planting at all.
            MaxTrees = config.Bind(WorkerRoles.TreeFarmer.Name, "MaxTrees", 40, new ConfigDescription(
                "The tree farmer stops planting once the job area holds this many trees and saplings, wild ones included.",
                new AcceptableValueRange<int>(1, 500), Array.Empty<object>()));
            TreesPerTrip = config.Bind(WorkerRoles.TreeFarmer.Name, "TreesPerTrip", 5, new ConfigDescription(
                "How many of one species the tree farmer plants before moving on to the next.",
                new AcceptableValueRange<int>(1, 50), Array.Empty<object>()));
            TreeBuildingClearance = config.Bind(WorkerRoles.TreeFarmer.Name, "BuildingClearance", 8f, new ConfigDescription(
                "Trees are never planted closer than this (metres) to any building piece.",
                new AcceptableValueRange<float>(1f, 40f), Array.Empty<object>()));
            TreeFarmerPlantsLooseSeeds = config.Bind(WorkerRoles.TreeFarmer.Name, "PlantsLooseSeeds", true,
                "The tree farmer also plants tree seeds lying loose in its area.");
            TreeLooseSeedRadius = config.Bind(WorkerRoles.TreeFarmer.Name, "LooseSeedRadius", 5f, new ConfigDescription(
                "A loose tree seed is planted only on open ground within this distance (metres) of where it lies.",
                new AcceptableValueRange<float>(1f, 30f), Array.Empty<object>()));
            // TreesPerRound cannot go below 1, while StumpsPerRound allows 0.
            TreesPerRound = config.Bind(WorkerRoles.Woodcutter.Name, "TreesPerRound", 3, new ConfigDescription(
                "How many standing trees a woodcutter fells per round.",
                new AcceptableValueRange<int>(1, 20), Array.Empty<object>()));
            StumpsPerRound = config.Bind(WorkerRoles.Woodcutter.Name, "StumpsPerRound", 10, new ConfigDescription(
                "How many leftover tree stumps a woodcutter clears per round. 0 leaves stumps alone.",
                new AcceptableValueRange<int>(0, 50), Array.Empty<object>()));
        }
    }
}
