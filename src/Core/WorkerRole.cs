/*
 * Describes one kind of worker: its name, brain type, tool, chest use and what it produces, plus
 * the prefab and localization names built from Name. BindConfig turns the two defaults into synced
 * config entries, so Interval and Reach are null until it has run.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using DvergrWorkers.Logistics;
using DvergrWorkers.Movement;
using DvergrWorkers.Prefabs;
using UnityEngine;

namespace DvergrWorkers.Core
{
    internal sealed class WorkerRole
    {
        public string Name;
        public Type BrainType;
        public string ToolPrefab;
        public ChestUse Chests;

        /// <summary>
        /// The name shown for this kind of worker instead of
        /// <see cref="Name"/>, where one is set.
        /// </summary>
        public string DisplayName;

        public HashSet<string> Produces = new HashSet<string>();
        /// <summary>
        /// Only the default for TaskInterval; the bound value is clamped to 5 to 1800 seconds.
        /// </summary>
        public float DefaultInterval = 60f;
        public float DefaultReach = 6f;

        public ConfigEntry<float> Interval { get; private set; }
        public ConfigEntry<float> Reach { get; private set; }

        /// <summary>
        /// variant indexes WorkerPrefabs.Variants, whose Suffix ends the name: "DW_" + Name +
        /// "Dvergr" + Suffix.
        /// </summary>
        public string WorkerPrefabFor(int variant) => "DW_" + Name + "Dvergr" + WorkerPrefabs.Variants[variant].Suffix;

        public string BedPrefab => "DW_" + Name + "Bed";
        /// <summary>
        /// Lower-cased Name keys the text entries, so a Name of "Baker" gives BedName
        /// "$piece_dw_bakerbed".
        /// </summary>
        private string Key => Name.ToLowerInvariant();

        /// <summary>
        /// Falls back to Name when DisplayName is null.
        /// </summary>
        public string Title => DisplayName ?? Name;
        public string BedName => "$piece_dw_" + Key + "bed";
        public string BedDescription => "$piece_dw_" + Key + "bed_description";
        public string WorkerName => "$dw_worker_" + Key;

        /// <summary>
        /// Name is the config section, so each role gets its own TaskInterval and ReachDistance.
        /// </summary>
        public void BindConfig(ConfigFile config)
        {
            Interval = config.Bind(Name, "TaskInterval", DefaultInterval,
                WorkerConfig.Synced("Seconds between task rounds.",
                    new AcceptableValueRange<float>(5f, 1800f)));
            Reach = config.Bind(Name, "ReachDistance", DefaultReach,
                WorkerConfig.Synced("How close (metres) the worker must get to a target before working on it.",
                    new AcceptableValueRange<float>(1.5f, 12f)));
        }
    }
}
