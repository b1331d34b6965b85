/*
 * Boots the mod under BepInEx. It binds the settings, loads translations and applies every Harmony
 * patch in the assembly, then waits for Jotunn's vanilla-prefab event to register the worker
 * prefabs once. Each frame it also steps the worker finder with the frame's delta time.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using DvergrWorkers.Core;
using DvergrWorkers.Finder;
using DvergrWorkers.Prefabs;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace DvergrWorkers
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class DvergrWorkersPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "norvedor.dvergrworkers";
        public const string PluginName = "Dvergr Workers";
        public const string PluginVersion = "0.8.1";

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            WorkerConfig.Bind(Config);
            Translations.Load();
            _harmony = new Harmony(PluginGUID);
            _harmony.PatchAll();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
        }

        private void LateUpdate() => WorkerFinder.LateUpdate(UnityEngine.Time.deltaTime);

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        private void RegisterPrefabs()
        {
            // Unsubscribing first makes registration run only once even if the event fires again,
            // and a registration error is logged rather than breaking plugin load.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            try
            {
                WorkerPrefabs.RegisterAll();
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to register Dvergr worker prefabs: " + ex);
            }
        }
    }
}
