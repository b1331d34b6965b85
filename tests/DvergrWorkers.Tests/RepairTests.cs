/*
 * Tests the repair role: wood walls near a repair bed are damaged, the host is run, and wall
 * health, the worker's status and its log lines are checked. The second test subscribes to the
 * static ManualLogSource.LineWritten event to collect "Repair round started" lines. It shows that
 * a round's list of damaged pieces is fixed when the round starts. Only player-built pieces within
 * JobRadius of the bed are counted, and a piece damaged after IsWorking turns true waits for the
 * next round.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using DvergrWorkers.Core;
using DvergrWorkers.Roles.Repair;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class RepairTests
    {
        [Fact]
        public void ADamagedPieceInTheAreaIsBackToFullHealthAfterARound()
        {
            Host host = Host.Start(new[] { ("Repair", "TaskInterval", "5") });
            host.Place("DW_RepairBed", 10, 10);
            WearNTear wall = host.Place("wood_wall", 20, 14).GetComponent<WearNTear>();
            // Halves the wall's health so the round has exactly one damaged piece to mend.
            host.Damage(20, 14, wall.m_health / 2);
            Assert.True(wall.GetHealthPercentage() < 1f);
            // A short run first, so the worker exists before it is looked up.
            host.Run(1);

            RunRound(host, Worker<RepairWorker>(), 30, toEnd: 30);

            Assert.Equal(1f, wall.GetHealthPercentage());
            // The idle status carries the number of pieces mended in the last round, 1 here.
            Assert.Equal(Text.Of("$dw_status_idle_repaired", 1), Worker<RepairWorker>().GetStatus());
        }

        [Fact]
        public void PiecesOutsideTheAreaNotBuiltByAPlayerOrDamagedDuringTheRoundAreNotRepairedInIt()
        {
            var started = new List<string>();
            // Keeps only round-start messages; the handler is removed in finally because the event
            // is static and would otherwise leak into other tests.
            Action<string, string, string> listen = (_, _, message) =>
            {
                if (message.StartsWith("Repair round started")) started.Add(message);
            };
            ManualLogSource.LineWritten += listen;
            try
            {
                Host host = Host.Start(new[] { ("Repair", "TaskInterval", "5") });
                host.Place("DW_RepairBed", 10, 10);
                WearNTear mine = host.Place("wood_wall", 16, 10).GetComponent<WearNTear>();
                WearNTear later = host.Place("wood_wall", 4, 14).GetComponent<WearNTear>();
                // Ten metres beyond JobRadius from the bed's x of 10; with a radius of 20 that is
                // x = 40.
                float outsideX = 10 + WorkerConfig.JobRadius.Value + 10;
                WearNTear outside = host.Place("wood_wall", outsideX, 10).GetComponent<WearNTear>();
                // Placed by the world, not built by the player: it has no creator.
                WearNTear wild = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("wood_wall"), Host.Ground(10, 18), Quaternion.identity)
                    .GetComponent<WearNTear>();
                host.Damage(16, 10, 30);
                host.Damage(outsideX, 10, 30);
                host.Damage(10, 18, 30);
                host.Run(1);
                RepairWorker worker = Worker<RepairWorker>();

                // Damaged once the round has begun: it waits for the next round.
                Assert.True(RunUntil(host, () => worker.IsWorking, 30));
                // Damaged only once the round is running, so the round's fixed list cannot include
                // it.
                host.Damage(4, 14, 30);
                RunRound(host, worker, 30, toEnd: 30);
                Assert.Equal(1f, mine.GetHealthPercentage());
                Assert.True(later.GetHealthPercentage() < 1f);

                RunRound(host, worker, 30, toEnd: 30);
                Assert.Equal(1f, later.GetHealthPercentage());
                // Each round logs exactly one damaged piece: the first round only the near wall,
                // the second only the late one. The outside and world-placed walls are never
                // counted.
                Assert.Equal(new[] { "Repair round started with 1 damaged pieces", "Repair round started with 1 damaged pieces" }, started);
                Assert.True(outside.GetHealthPercentage() < 1f);
                Assert.True(wild.GetHealthPercentage() < 1f);
            }
            finally
            {
                ManualLogSource.LineWritten -= listen;
            }
        }
    }
}
