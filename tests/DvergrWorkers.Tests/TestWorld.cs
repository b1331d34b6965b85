using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using DvergrWorkers.Core;
using DvergrWorkers.Roles.Farmer;
using Newtonsoft.Json;
using StandInHost;
using UnityEngine;
using Xunit;

namespace DvergrWorkers.Tests
{
    /// <summary>Helpers the tests share: items and chests, workers, running the world, the English texts.</summary>
    public static class TestWorld
    {
        /// <summary>Collects the lines logged and the lines the message hud shows, until disposed.</summary>
        public static IDisposable Listen(List<string> log, List<string> shown) => new Listener(log, shown);

        /// <summary>The mod's English texts, by key (without the '$').</summary>
        public static readonly Dictionary<string, string> English = JsonConvert.DeserializeObject<Dictionary<string, string>>(
            new StreamReader(typeof(WorkerConfig).Assembly.GetManifestResourceStream("DvergrWorkers.Translations.English.json")).ReadToEnd());

        public static string SharedName(string item) =>
            ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;

        public static Inventory Chest(GameObject chest) => chest.GetComponent<Container>().GetInventory();

        public static int Count(GameObject chest, string item) => Chest(chest).CountItems(SharedName(item));

        public static int Count(GameObject chest, ItemDrop item) => Chest(chest).CountItems(item.m_itemData.m_shared.m_name);

        /// <summary>How many of an item lie loose on the ground.</summary>
        public static int OnGround(string item)
        {
            string name = SharedName(item);
            return UnityEngine.Object.FindObjectsOfType<ItemDrop>()
                .Where(d => d.m_itemData.m_shared.m_name == name).Sum(d => d.m_itemData.m_stack);
        }

        /// <summary>The one worker of the given kind in the world.</summary>
        public static T Worker<T>() where T : WorkerBrain => Assert.Single(UnityEngine.Object.FindObjectsOfType<T>());

        /// <summary>The one worker in the world.</summary>
        public static WorkerBrain Worker() => Worker<WorkerBrain>();

        /// <summary>The hover text at a spot, as the player reads it, line by line.</summary>
        public static string[] Hover(Host host, Vector3 at) => Host.Plain(host.Hover(at.x, at.z)).Split('\n');

        /// <summary>Runs frame by frame until done, for at most the given seconds; whether it is done.</summary>
        public static bool RunUntil(Host host, Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += Host.FrameTime)
            {
                host.Run(Host.FrameTime);
            }
            return done();
        }

        /// <summary>Runs until the worker has begun a round and ended it, within the given game time in all; or, given
        /// toEnd, the round to begin within the given game time and then to end within toEnd.</summary>
        public static void RunRound(Host host, WorkerBrain worker, float within, float? toEnd = null)
        {
            float left = within;
            for (; left > 0f && !worker.IsWorking; left -= Host.FrameTime) host.Run(Host.FrameTime);
            Assert.True(worker.IsWorking, "no round started");
            left = toEnd ?? left;
            for (; left > 0f && worker.IsWorking; left -= Host.FrameTime) host.Run(Host.FrameTime);
            Assert.False(worker.IsWorking, "the round did not end");
            // The idle status shows from the next frame on.
            host.Run(Host.FrameTime);
        }

        /// <summary>A world with the role's bed at (10, 10) and the player beside it, on a morning, for a role that plants.</summary>
        public static Host StartPlanter(string role, params (string, string, string)[] config)
        {
            // The catalogue is read once per process; each test's world builds new plantings.
            typeof(PlantCatalogue).GetField("_all", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Host host = Host.Start(new[] { (role, "TaskInterval", "10") }.Concat(config));
            host.SetTime(8);
            host.MovePlayer(10, 5);
            host.Place("DW_" + role + "Bed", 10, 10);
            return host;
        }

        private sealed class Listener : IDisposable
        {
            private readonly List<string> _log;
            private readonly Action<string> _output = MessageHud.s_output;

            public Listener(List<string> log, List<string> shown)
            {
                _log = log;
                ManualLogSource.LineWritten += OnLogLine;
                MessageHud.s_output = shown.Add;
            }

            public void Dispose()
            {
                ManualLogSource.LineWritten -= OnLogLine;
                MessageHud.s_output = _output;
            }

            private void OnLogLine(string level, string source, string message) => _log.Add(message);
        }
    }
}
