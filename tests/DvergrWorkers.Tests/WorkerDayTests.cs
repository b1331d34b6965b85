/*
 * Follows a single worker through its day, with clock and config set per test. It covers wandering
 * and the leash, sleeping on its bed at night and waking by day, saving and dropping carried
 * cargo, reacting to hits from enemies and players, leaving water, and greeting the player. xUnit
 * builds a fresh instance for each test, so the constructor hooks the log and speech into _log and
 * _said, Dispose unhooks them, and assertions read the two lists. Woodcutter is a common setup
 * with a bed, an output chest and a distant tree, and RunIntoRound waits until that worker's round
 * is under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Beds;
using DvergrWorkers.Core;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    /// <summary>A worker's day between and around its rounds: wandering and leash, sleep, cargo, threats, water, greetings.</summary>
    public class WorkerDayTests : IDisposable
    {
        /// <summary>
        /// Logged lines, such as "Woodcutter interrupted: night", filled through Listen.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Spoken lines, each starting with the speaker's localized name and " says: ".
        /// </summary>
        private readonly List<string> _said = new List<string>();
        private readonly IDisposable _listening;

        public WorkerDayTests()
        {
            _listening = Listen(_log, _said);
        }

        public void Dispose()
        {
            // Unhooks after each test so the next test's lists start empty.
            _listening.Dispose();
        }

        /// <summary>Moves a character at once, as a push or a fall would.</summary>
        private static void Teleport(Component character, Vector3 to)
        {
            character.transform.position = to;
            // The Rigidbody is moved as well, so the physics body matches the new transform
            // position.
            character.GetComponent<Rigidbody>().position = to;
        }

        /// <summary>
        /// Counts by the item's shared name, the same key the inventory stores stacks under.
        /// </summary>
        private static int Carried(WorkerBrain worker, string item) => worker.GetComponent<Humanoid>().GetInventory().CountItems(SharedName(item));

        /// <summary>A woodcutter with an output chest and one tree far enough off for its round to take a while.</summary>
        private static (Host Host, Vector3 Home) Woodcutter(params (string, string, string)[] config)
        {
            // The caller's entries follow the default 10 s woodcutter interval.
            Host host = Host.Start(config.Prepend(("Woodcutter", "TaskInterval", "10")));
            Vector3 home = host.Place("DW_WoodcutterBed", 10, 10).transform.position;
            host.Place("DW_OutputChest", 13, 10);
            // The tree stands about 16 m from the bed, so walking to it takes a while.
            host.Place("Beech1", 26, 14);
            // Moves the player out of the way of the bed and tree.
            host.MovePlayer(-40, -40);
            return (host, home);
        }

        private static void RunIntoRound(Host host)
        {
            // One second for the worker to spawn, up to 15 s for a round to start, then 2 s more
            // so it has set off from its bed.
            host.Run(1f);
            WorkerBrain worker = Worker();
            Assert.True(RunUntil(host, () => worker.IsWorking, 15f), "no round started");
            host.Run(2f);
        }

        // ---- wander and leash ----

        [Fact]
        public void AnIdleWorkerPausesBetweenShortWalksNearHomeAndWalksBackOnceBeyondItsLeash()
        {
            Host host = Host.Start(new[]
            {
                ("Repair", "TaskInterval", "600"), ("Workers", "WanderPauseMin", "3"), ("Workers", "WanderPauseMax", "5"),
                ("Workers", "WanderRadius", "6"), ("Workers", "JobRadius", "12"),
            });
            Vector3 home = host.Place("DW_RepairBed", 10, 10).transform.position;
            host.MovePlayer(-40, -40);
            host.Run(1f);
            WorkerBrain worker = Worker();
            Character body = worker.GetComponent<Character>();

            // Pauses between walks, and where each walk ends.
            var pauses = new List<float>();
            var stops = new List<Vector3>();
            bool walking = false;
            float stillSince = Time.time;
            // Steps frame by frame for 60 s. A walk begins when speed rises above 0.1 m/s (a
            // squared speed of 0.01), and a stop is recorded when it falls back below that.
            for (float t = 0f; t < 60f; t += Host.FrameTime)
            {
                host.Run(Host.FrameTime);
                bool moving = body.GetVelocity().sqrMagnitude > 0.01f;
                // A pause is the time from the last stop to this start.
                if (moving && !walking) pauses.Add(Time.time - stillSince);
                if (!moving && walking)
                {
                    stillSince = Time.time;
                    stops.Add(worker.transform.position);
                }
                walking = moving;
            }

            // At least five walks within the minute.
            Assert.True(stops.Count >= 5, $"only {stops.Count} walks");
            // The first pause follows the start, not a walk.
            foreach (float pause in pauses.Skip(1))
            {
                // Each pause must lie within the configured 3 to 5 s, with 0.1 s of slack: 2.9 to
                // 5.1.
                Assert.InRange(pause, WorkerConfig.WanderPauseMin.Value - 0.1f, WorkerConfig.WanderPauseMax.Value + 0.1f);
            }
            foreach (Vector3 stop in stops)
            {
                // Every walk ends within WanderRadius plus 1 m of home: 7 m here.
                Assert.True(Utils.DistanceXZ(stop, home) <= WorkerConfig.WanderRadius.Value + 1f, $"stopped at {stop}");
            }

            // Pushed beyond the job radius and its 3 m of leash, it heads back.
            float leash = WorkerConfig.JobRadius.Value + 3f;
            Teleport(worker, home + new Vector3(leash + 4f, 0f, 0f));
            host.Run(0.5f);
            Assert.Equal("$dw_status_heading_back_to_bed", worker.GetStatus());
            // The first hover line shows the same status, localized.
            Assert.Equal("Heading back to bed", Hover(host, worker.transform.position)[0]);
            // Back within the 15 m leash in 6 s, after which the status clears.
            Assert.True(RunUntil(host, () => Utils.DistanceXZ(worker.transform.position, home) <= leash, 6f));
            host.Run(0.5f);
            Assert.NotEqual("$dw_status_heading_back_to_bed", worker.GetStatus());
        }

        [Fact]
        public void AnIdleWorkerStepsAwayFromAPlayerInsideItsPersonalSpace()
        {
            // 20 s pauses make sure the player's approach falls inside one of them.
            Host host = Host.Start(new[]
            {
                ("Repair", "TaskInterval", "600"), ("Workers", "WanderPauseMin", "20"), ("Workers", "WanderPauseMax", "20"),
                ("Workers", "PersonalSpace", "4"),
            });
            host.Place("DW_RepairBed", 10, 10);
            host.MovePlayer(-40, -40);
            host.Run(1f);
            WorkerBrain worker = Worker();
            // A walk, then the long pause after it.
            Assert.True(RunUntil(host, () => worker.GetComponent<Character>().GetVelocity() != Vector3.zero, 10f), "it never walked");
            // CanFacePlayer turning true marks the pause after a walk.
            Assert.True(RunUntil(host, () => worker.Wander.CanFacePlayer, 30f), "it never paused");
            float space = WorkerConfig.PersonalSpace.Value;

            // The player walks up to it, inside its personal space, during a long pause.
            Vector3 player = worker.transform.position + new Vector3(space - 1.5f, 0f, 0f);
            host.MovePlayer(player.x, player.z);
            // The worker must move to more than 4 m from where the player stands, within 6 s.
            Assert.True(RunUntil(host, () => Utils.DistanceXZ(worker.transform.position, player) > space, 6f),
                "it did not step away");
        }

        // ---- sleep ----

        [Fact]
        public void AtNightTheRoundEndsAndTheWorkerSleepsOnItsOwnBedUntilDayWhenItWakesAndStepsOff()
        {
            (Host host, Vector3 home) = Woodcutter();
            RunIntoRound(host);
            WorkerBrain worker = Worker();
            Humanoid body = worker.GetComponent<Humanoid>();
            ZDO zdo = worker.GetComponent<ZNetView>().GetZDO();
            Transform model = worker.GetComponentInChildren<Animator>().transform;
            Assert.NotEqual(home, worker.transform.position);
            // The arbalest is the worker's own gear; the test checks later that it is put away for
            // sleep.
            ItemDrop.ItemData weapon = body.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "DvergerArbalest");

            // Hour 22.5 counts as night, so the round ends within half a second and logs why.
            host.SetTime(22.5f);
            host.Run(0.5f);
            Assert.Contains("Woodcutter interrupted: night", _log);
            Assert.False(worker.IsWorking);

            // Sleep is read from a bool the worker keeps on its ZDO.
            Assert.True(RunUntil(host, () => zdo.GetBool(WorkerSleep.AsleepKey), 30f), "it never lay down");
            host.Run(3f);
            WorkerBed bed = Assert.Single(UnityEngine.Object.FindObjectsOfType<WorkerBed>());
            // Less than 0.5 m from the bed's nearest edge counts as lying on the bed.
            Assert.True(bed.NearestEdge(worker.transform.position, out _) < 0.5f, "it is not on its bed");
            Assert.False(body.IsItemEquiped(weapon));
            // The model is turned while lying down, and returns to identity once awake.
            Assert.NotEqual(Quaternion.identity, model.localRotation);
            // Hovers half a metre beyond the worker, further from the bed's centre.
            Vector3 beside = worker.transform.position + (worker.transform.position - home).normalized * 0.5f;
            Assert.Equal("Sleeping", Hover(host, beside)[0]);

            // Hour 6 is day: within half a second it wakes, steps more than 0.5 m off the bed and
            // stands upright.
            host.SetTime(6f);
            host.Run(0.5f);
            Assert.False(zdo.GetBool(WorkerSleep.AsleepKey));
            Assert.True(bed.NearestEdge(worker.transform.position, out _) > 0.5f, "it is still on its bed");
            Assert.Equal(Quaternion.identity, model.localRotation);
        }

        [Fact]
        public void WithWorkAtNightOnTheRoundGoesOnAndNobodySleeps()
        {
            (Host host, _) = Woodcutter(("Workers", "WorkAtNight", "true"));
            RunIntoRound(host);
            WorkerBrain worker = Worker();

            host.SetTime(23f);
            // Ten seconds at hour 23 with WorkAtNight on: the round carries on and no sleep
            // starts.
            host.Run(10f);

            Assert.True(worker.IsWorking);
            Assert.DoesNotContain("Woodcutter interrupted: night", _log);
            Assert.False(worker.IsAsleep);
        }

        [Fact]
        public void AWorkerWhoseBedIsOutOfReachTriesAgainAndGivesUpAfterItsRetries()
        {
            (Host host, Vector3 home) = Woodcutter();
            RunIntoRound(host);
            WorkerBrain worker = Worker();
            // Deep water all round the bed while the worker is out at its tree.
            Assert.True(RunUntil(host, () => Utils.DistanceXZ(worker.transform.position, home) > 10f, 10f));
            ZoneSystem.instance.AddPond(home, 5f, 3f);

            host.SetTime(22.1f);
            host.Run(5f);
            // This status is asserted as plain text, not a localization key.
            Assert.Equal("Heading to bed", worker.GetStatus());

            string gaveUp = "Dvergr could not reach its bed; resting where it is tonight";
            // Up to 560 s for all the retries to run out before it gives up.
            Assert.True(RunUntil(host, () => _log.Contains(gaveUp), 560f), "it never gave up");
            Assert.False(worker.IsAsleep);
            host.Run(5f);
            // Having given up, it rests in place instead of sleeping.
            Assert.Equal("$dw_status_resting", worker.GetStatus());
        }

        // ---- cargo ----

        [Fact]
        public void WhatAWorkerCarriesIsSavedOnItsZdoAndDroppedWhenItDiesButNotItsToolOrGear()
        {
            (Host host, _) = Woodcutter(("Woodcutter", "TaskInterval", "600"));
            host.Run(1f);
            WorkerBrain worker = Worker();
            Humanoid body = worker.GetComponent<Humanoid>();
            ZDO zdo = worker.GetComponent<ZNetView>().GetZDO();
            body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 13);
            // The role's tool is added to show that tools are kept out of saved cargo.
            body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(WorkerRoles.Woodcutter.ToolPrefab), 1);
            body.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 4);

            host.Run(1.1f);
            // After a little over a second the cargo string lists each carried stack as
            // name|count|1, joined by ";", with the tool left out.
            Assert.Equal(new[] { "Resin|4|1", "Wood|13|1" }, zdo.GetString("DW_Cargo").Split(';').OrderBy(e => e));

            body.GetInventory().RemoveItem(body.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Resin"));
            host.Run(1.1f);
            // The saved string follows the inventory: with the resin gone, only wood remains.
            Assert.Equal("Wood|13|1", zdo.GetString("DW_Cargo"));

            // Damage one point above current health kills the worker.
            host.Damage(worker.transform.position.x, worker.transform.position.z, body.GetHealth() + 1f);
            host.Run(0.5f);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<WorkerBrain>());
            // Only the wood is dropped, as one stack; neither the tool nor the arbalest is
            // dropped.
            Assert.Contains("Woodcutter Dvergr dropped 1 carried stack(s)", _log);
            Assert.Equal(13, OnGround("Wood"));
            Assert.Equal(0, OnGround(WorkerRoles.Woodcutter.ToolPrefab));
            Assert.Equal(0, OnGround("DvergerArbalest"));
        }

        [Fact]
        public void AWorkerReloadedWithSavedCargoCarriesItAgainAtItsQualityAndItsGearOnlyOnce()
        {
            (Host host, _) = Woodcutter(("Woodcutter", "TaskInterval", "600"));
            host.Run(1f);
            WorkerBrain worker = Worker();
            ZDO zdo = worker.GetComponent<ZNetView>().GetZDO();
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            // Two full stacks plus 7, so the cargo spans three stacks.
            int carried = 2 * wood.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize + 7;
            worker.GetComponent<Humanoid>().GetInventory().AddItem(wood, carried);
            // A quality 3 item checks that quality survives the save and reload.
            worker.GetComponent<Humanoid>().GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("BladeFrostforged"), 1).m_quality = 3;
            host.Run(1.1f);

            // Its zone unloads and loads again.
            ZNetScene.instance.Unload(worker.gameObject);
            host.Run(0.5f);
            ZNetScene.instance.Load(zdo);
            host.Run(0.5f);

            WorkerBrain again = Worker();
            Assert.NotSame(worker, again);
            Assert.Equal(carried, Carried(again, "Wood"));
            Assert.Equal(1, again.GetComponent<Humanoid>().GetInventory().CountItems(SharedName("BladeFrostforged"), 3));
            // The arbalest is given back exactly once, with no second copy alongside the one in
            // the cargo.
            Assert.Equal(1, Carried(again, "DvergerArbalest"));
            Assert.Contains("Woodcutter Dvergr is carrying its saved items again", _log);
        }

        // ---- threats and damage ----

        [Fact]
        public void AGreydwarfHittingAWorkerInItsRoundInterruptsItTheWorkerFightsBackAndWaitsBeforeTheNextRound()
        {
            (Host host, _) = Woodcutter(("Workers", "ThreatRetryDelay", "25"));
            RunIntoRound(host);
            WorkerBrain worker = Worker();
            // A greydwarf 8 m away, close enough to attack during the round.
            Character greydwarf = host.Place("Greydwarf", worker.transform.position.x + 8f, worker.transform.position.z)
                .GetComponent<Character>();

            Assert.True(RunUntil(host, () => !worker.IsWorking, 15f), "the round went on");
            float interrupted = Time.time;
            Assert.Contains(_log, l => l.StartsWith("Woodcutter interrupted: Greydwarf hurt this worker "));
            Assert.True(worker.GetComponent<Character>().GetHealth() < worker.GetComponent<Character>().m_health);
            Assert.True(RunUntil(host, () => greydwarf == null, 10f), "the greydwarf is still alive");

            Assert.True(RunUntil(host, () => worker.IsWorking, 40f), "no next round");
            // The next round starts 24.5 to 26 s after the interruption.
            Assert.InRange(Time.time - interrupted, WorkerConfig.ThreatRetryDelay.Value - 0.5f, WorkerConfig.ThreatRetryDelay.Value + 1f);
        }

        [Fact]
        public void APlayersHitDoesNotHurtAWorkerNorAWorkersHitABuildingPiece()
        {
            Host host = Host.Start();
            WearNTear bed = host.Place("DW_RepairBed", 10, 10).GetComponent<WearNTear>();
            host.MovePlayer(10, 5);
            host.Run(0.5f);
            WorkerBrain worker = Worker();
            Character body = worker.GetComponent<Character>();
            Vector3 at = worker.transform.position;
            Vector3 player = host.Player.transform.position;

            // The last argument is where the hit comes from: the player's spot here and the
            // worker's spot next, and neither hit does any harm.
            host.Damage(at.x, at.z, 50f, player);
            Assert.Equal(body.m_health, body.GetHealth());
            host.Damage(bed.transform.position.x, bed.transform.position.z, 50f, at);
            Assert.Equal(bed.m_health, bed.GetHealth());

            // The same hits from nobody in particular do harm.
            host.Damage(at.x, at.z, 50f);
            // Without a source, the hit takes exactly 50 from full health.
            Assert.Equal(body.m_health - 50f, body.GetHealth());
            host.Damage(bed.transform.position.x, bed.transform.position.z, 30f);
            Assert.Equal(bed.m_health - 30f, bed.GetHealth());
        }

        [Fact]
        public void AnEnemyHurtingAPlayerCountsOnlyWithinThreatRadiusAndForEightSeconds()
        {
            (Host host, _) = Woodcutter(("Workers", "ThreatRadius", "15"), ("Workers", "ThreatRetryDelay", "10"));
            RunIntoRound(host);
            WorkerBrain worker = Worker();
            float radius = WorkerConfig.ThreatRadius.Value;
            // A greydwarf far off, out of sight of everyone, lands the hits.
            Vector3 greydwarf = host.Place("Greydwarf", 200, 200).transform.position;
            void HurtPlayerAt(float distance)
            {
                // Stands the player the given distance south of the worker and hurts them there.
                Vector3 at = worker.transform.position + new Vector3(0f, 0f, -distance);
                host.MovePlayer(at.x, at.z);
                host.Damage(at.x, at.z, 5f, greydwarf);
            }

            // At 18 m, beyond the radius, the round goes on; at 12 m it stops within a second.
            HurtPlayerAt(radius + 3f);
            host.Run(2f);
            Assert.True(worker.IsWorking, "a hurt beyond the threat radius interrupted the round");

            HurtPlayerAt(radius - 3f);
            Assert.True(RunUntil(host, () => !worker.IsWorking, 1f));
            Assert.Contains(_log, l => l.StartsWith("Woodcutter interrupted: Greydwarf hurt Player "));

            // Between rounds, a fresh hurt holds the next round off until it is 8 s old.
            host.Run(WorkerConfig.ThreatRetryDelay.Value - 2f);
            HurtPlayerAt(radius - 3f);
            float hurt = Time.time;
            Assert.True(RunUntil(host, () => worker.IsWorking, 15f), "no next round");
            Assert.InRange(Time.time - hurt, 8f, 9f);
        }

        [Fact]
        public void ASleepingWorkerHitByAnEnemyWakesAndFightsAndATrainingDummyIsNeverItsTarget()
        {
            Host host = Host.Start(new[] { ("Repair", "TaskInterval", "600") });
            Vector3 home = host.Place("DW_RepairBed", 10, 10).transform.position;
            host.MovePlayer(-40, -40);
            // Hour 23 for 5 s puts the repair worker to sleep on its bed.
            host.SetTime(23f);
            host.Run(5f);
            WorkerBrain worker = Worker();
            Assert.True(worker.IsAsleep);
            // A dummy 3 m from the bed and a greydwarf 12 m away; only the greydwarf's attack
            // should wake the worker.
            Character dummy = host.Place("TrainingDummy", home.x - 3f, home.z).GetComponent<Character>();
            Character greydwarf = host.Place("Greydwarf", home.x + 12f, home.z).GetComponent<Character>();

            Assert.True(RunUntil(host, () => !worker.IsAsleep, 15f), "it slept on");
            Assert.True(RunUntil(host, () => greydwarf == null, 10f), "the greydwarf is still alive");

            // Still wary of the fight, its own AI sees the dummy but never goes for it.
            for (float t = 0f; t < 5f; t += Host.FrameTime)
            {
                host.Run(Host.FrameTime);
                Assert.Equal(Vector3.zero, worker.GetComponent<Character>().GetVelocity());
            }
            Assert.Equal(dummy.m_health, dummy.GetHealth());
            // With the fight over it goes back to sleep within 20 s.
            Assert.True(RunUntil(host, () => worker.IsAsleep, 20f), "it did not go back to bed");
        }

        // ---- water ----

        [Fact]
        public void AWorkerInWaterSwimsToTheNearestShore()
        {
            Host host = Host.Start(new[] { ("Repair", "TaskInterval", "600") });
            host.Place("DW_RepairBed", 10, 10);
            host.MovePlayer(-40, -40);
            host.Run(1f);
            WorkerBrain worker = Worker();
            Character body = worker.GetComponent<Character>();
            // A pond of 8 m radius opens round the worker.
            Vector3 start = worker.transform.position;
            // The third argument is the pond's depth, deep enough for the worker to swim.
            ZoneSystem.instance.AddPond(start, 8f, 3f);
            host.Run(0.5f);
            Assert.True(body.IsSwimming());
            Assert.Equal("Getting out of the water", Hover(host, worker.transform.position)[0]);

            Assert.True(RunUntil(host, () => !body.IsSwimming(), 10f), "still swimming");
            // It ends 6 to 8 m from where it started, at the pond's edge, and its leaving-water
            // status then clears.
            Assert.InRange(Utils.DistanceXZ(worker.transform.position, start), 8f - 2f, 8f);
            Assert.NotEqual("$dw_status_leaving_water", worker.GetStatus());
        }

        [Fact]
        public void AWorkerFarOutInALakeWithNoShoreWithin30MetresSwimsNowhere()
        {
            Host host = Host.Start(new[] { ("Repair", "TaskInterval", "600") });
            host.Place("DW_RepairBed", 10, 10);
            host.MovePlayer(-40, -40);
            host.Run(1f);
            WorkerBrain worker = Worker();
            // A 40 m pond puts no shore within the 30 m the worker searches, so it stays swimming
            // and never takes the leaving-water status.
            ZoneSystem.instance.AddPond(worker.transform.position, 40f, 3f);

            host.Run(5f);

            Assert.True(worker.GetComponent<Character>().IsSwimming());
            Assert.NotEqual("$dw_status_leaving_water", worker.GetStatus());
        }

        // ---- greetings ----

        private static string Says(Component worker) => Localization.instance.Localize(worker.GetComponent<Character>().m_name) + " says: ";

        [Fact]
        public void AnIdleWorkerGreetsThePlayerOnceFacesThemWhilePausedAndSaysGoodbyeOnce()
        {
            // Pauses of 6 to 8 s give it time to turn to the player during one.
            Host host = Host.Start(new[] { ("Repair", "TaskInterval", "600"), ("Workers", "WanderPauseMin", "6"), ("Workers", "WanderPauseMax", "8") });
            Vector3 home = host.Place("DW_RepairBed", 10, 10).transform.position;
            host.MovePlayer(-40, -40);
            host.Run(1f);
            WorkerBrain worker = Worker();
            NpcTalk talk = worker.GetComponent<NpcTalk>();

            // The player stands 2 m inside greet range, so exactly one greeting follows.
            host.MovePlayer(home.x + talk.m_greetRange - 2f, home.z + 2f);
            host.Run(1f);
            Assert.Equal(new[] { Says(worker) }, _said.Select(s => s.Substring(0, Says(worker).Length)));
            // The greeting is one of the talk component's random greets.
            Assert.Contains(_said.Single().Substring(Says(worker).Length), talk.m_randomGreets);

            // Paused, it turns to the player.
            Assert.True(RunUntil(host, () => worker.Wander.CanFacePlayer, 20f));
            host.Run(0.2f);
            Vector3 toPlayer = host.Player.transform.position - worker.transform.position;
            toPlayer.y = 0f;
            // Facing the player within about 8 degrees, a dot product above 0.99.
            Assert.True(Vector3.Dot(worker.transform.forward, toPlayer.normalized) > 0.99f);

            // Past bye range (within sight), goodbye; back again, no second greeting.
            host.MovePlayer(home.x + talk.m_byeRange + 3f, home.z);
            host.Run(4f);
            Assert.Equal(2, _said.Count);
            Assert.Contains(_said[1].Substring(Says(worker).Length), talk.m_randomGoodbye);
            host.MovePlayer(home.x + 3f, home.z + 3f);
            host.Run(5f);
            Assert.Equal(2, _said.Count);
        }

        [Fact]
        public void AWorkerNeitherGreetsNorTurnsWhileAsleepOrWorkingButQueuedLinesStillPlay()
        {
            (Host host, Vector3 home) = Woodcutter();
            host.SetTime(23f);
            host.Run(5f);
            WorkerBrain worker = Worker();
            NpcTalk talk = worker.GetComponent<NpcTalk>();
            Assert.True(worker.IsAsleep);
            // Its facing while asleep must stay the same when the player comes near.
            Vector3 facing = worker.transform.forward;

            host.MovePlayer(home.x + 3f, home.z - 3f);
            host.Run(4f);
            // Asleep, it neither greets nor turns.
            Assert.Empty(_said);
            Assert.Equal(facing, worker.transform.forward);

            // Morning: it wakes and goes to work at once, the player beside it.
            host.MovePlayer(-40, -40);
            host.SetTime(6f);
            Assert.True(RunUntil(host, () => worker.IsWorking, 5f));
            host.Run(2f);
            host.MovePlayer(worker.transform.position.x + 3f, worker.transform.position.z);
            host.Run(3f);
            Assert.True(worker.IsWorking);
            Assert.Empty(_said);

            // A line queued directly is still spoken during a round.
            talk.QueueSay(new List<string> { "Timber!" }, "", null);
            host.Run(1f);
            Assert.True(worker.IsWorking);
            Assert.Equal(new[] { Says(worker) + "Timber!" }, _said);
        }

        [Fact]
        public void AWorkerFightingGreetsNobodyUntilItsFoeIsDead()
        {
            Host host = Host.Start(new[] { ("Repair", "TaskInterval", "600") });
            Vector3 home = host.Place("DW_RepairBed", 10, 10).transform.position;
            host.MovePlayer(-40, -40);
            host.Run(1f);
            WorkerBrain worker = Worker();
            MonsterAI ai = worker.GetComponent<MonsterAI>();
            Character greydwarf = host.Place("Greydwarf", home.x + 15f, home.z).GetComponent<Character>();
            // A tough one, that takes a few hits.
            greydwarf.m_health = 150f;

            // The player comes by as the worker takes on the greydwarf.
            Assert.True(RunUntil(host, () => ai.GetTargetCreature() != null, 20f), "it never fought");
            host.MovePlayer(worker.transform.position.x, worker.transform.position.z + 3f);
            Assert.True(RunUntil(host, () => _said.Count > 0, 10f), "no greeting after the fight");
            // The greydwarf reads as null once destroyed, so any greeting came only after it died.
            Assert.True(greydwarf == null, "it greeted while fighting");
        }
    }
}
