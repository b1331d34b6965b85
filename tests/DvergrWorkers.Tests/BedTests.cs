/*
 * Drives a simulated game host through the player's dealings with worker beds. Each test starts
 * its own host, places a role's bed and sometimes chests or trees, advances time with host.Run or
 * RunUntil, and then checks the workers alive in the scene, the keys on their network objects, the
 * log lines, the on-screen messages and the bed's or worker's hover text. The constructor starts
 * Listen filling _log and _messages, and Dispose stops it, so every test sees only its own output.
 * Expected texts are built from the English table through En and KeyLine rather than written out,
 * so they follow the translations.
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
    /// <summary>A role's bed and its worker, as the player sees them: spawn, respawn, despawn, hover text, breaks.</summary>
    public class BedTests : IDisposable
    {
        /// <summary>
        /// Log lines written while the test runs; Listen fills it until _listening is disposed.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// On-screen messages, each held as "[message] " followed by the text, so tests compare
        /// against _messages.Last().
        /// </summary>
        private readonly List<string> _messages = new List<string>();
        /// <summary>
        /// xUnit makes a new instance per test and calls Dispose after it, so listening spans
        /// exactly one test.
        /// </summary>
        private readonly IDisposable _listening;

        public BedTests()
        {
            _listening = Listen(_log, _messages);
        }

        public void Dispose()
        {
            _listening.Dispose();
        }

        /// <summary>The English text of a key, with its arguments put in.</summary>
        private static string En(string key, params string[] args)
        {
            // Keys may arrive as game tokens such as "$dw_required", while the English table is
            // keyed without the '$'.
            string text = English[key.TrimStart('$')];
            // Replacing from the highest number down keeps "$10" intact: with ten arguments,
            // replacing "$1" first would turn "$10" into the first argument followed by "0".
            for (int i = args.Length; i >= 1; i--)
            {
                text = text.Replace("$" + i, args[i - 1]);
            }
            return text;
        }

        /// <summary>
        /// The key-hint line as hover text shows it, such as "[&lt;localized Use key&gt;]
        /// &lt;English text&gt;"; the keys are localized through the game's Localization, so
        /// combined keys like "$KEY_AltPlace + $KEY_Use" come out as the host binds them.
        /// </summary>
        private static string KeyLine(string keys, string key) => "[" + Localization.instance.Localize(keys) + "] " + En(key);

        private static WorkerBrain[] Workers() => UnityEngine.Object.FindObjectsOfType<WorkerBrain>();

        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();

        private static string Look(Component worker) => Utils.GetPrefabName(worker.gameObject);

        /// <summary>
        /// Steps one frame at a time and checks the condition before each step, so it stops on the
        /// first frame where it holds; the final call returns true even when the condition is met
        /// on the last step.
        /// </summary>
        private static bool RunUntil(Host host, Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += Host.FrameTime)
            {
                host.Run(Host.FrameTime);
            }
            return done();
        }

        /// <summary>
        /// The hover text at x, z split into lines after Host.Plain, so asserts compare whole lines
        /// of plain English.
        /// </summary>
        private string[] Hover(Host host, Vector3 at) => Host.Plain(host.Hover(at.x, at.z)).Split('\n');

        private void AltUse(Host host, Vector3 at) => host.Use(at.x, at.z, alt: true);

        [Fact]
        public void BuiltBedGetsItsIdAndSpawnsAWorkerOfItsRoleBesideItWithTheBedAsHome()
        {
            Host host = Host.Start();
            WorkerRole role = WorkerRoles.Woodcutter;
            WorkerBed bed = host.Place(role.BedPrefab, 20f, -15f, 90f).GetComponent<WorkerBed>();

            // Spawning may take a few frames after placement; three seconds bound the wait.
            Assert.True(RunUntil(host, () => Workers().Length > 0, 3f));

            string bedId = Zdo(bed).GetString(WorkerBed.BedIdKey);
            Assert.NotEmpty(bedId);
            WorkerBrain worker = Assert.Single(Workers());
            Assert.IsType(role.BrainType, worker);
            Assert.Equal(bedId, worker.BedId);
            // The worker's look must be the prefab of the variant stored on the bed; a missing key
            // gives -1, which would ask WorkerPrefabFor for another look than the one spawned.
            Assert.Equal(role.WorkerPrefabFor(Zdo(bed).GetInt(WorkerBed.VariantKey, -1)), Look(worker));
            // The bed stands away from the origin, so the Vector3.zero default cannot pass this by
            // accident: the home key must hold the bed's position.
            Assert.Equal(bed.transform.position, Zdo(worker).GetVec3(WorkerBed.HomeKey, Vector3.zero));
            Assert.Contains(_log, l => l.StartsWith(role.Title + " Dvergr spawned at "));
            Assert.Contains(En("dw_worker_where", En("dw_right_here")), Hover(host, bed.transform.position));
        }

        [Fact]
        public void KilledWorkerIsReplacedOnlyOnceMissingForTheRespawnDelayWithTheSameLook()
        {
            // Each tuple is a config section, key and value set before the host starts;
            // WorkerConfig.RespawnDelay reads 10 seconds back.
            Host host = Host.Start(new[] { ("Workers", "RespawnDelay", "10") });
            float delay = WorkerConfig.RespawnDelay.Value;
            WorkerBed bed = host.Place(WorkerRoles.Woodcutter.BedPrefab, 30f, 30f).GetComponent<WorkerBed>();
            host.Run(1f);
            WorkerBrain first = Assert.Single(Workers());
            string look = Look(first);

            Vector3 at = first.transform.position;
            // Damage equal to the worker's full health kills it; Damage returns the name of what
            // it hit, proving the blow struck the worker.
            Assert.Equal(first.gameObject.name, host.Damage(at.x, at.z, first.GetComponent<Character>().GetHealth()));
            float killedAt = Time.time;
            host.Run(Host.FrameTime);
            Assert.Empty(Workers());
            string[] waiting = Hover(host, bed.transform.position);
            Assert.Contains(En("dw_status_waiting_for_worker"), waiting);
            // With no worker the bed offers no way to show.
            Assert.DoesNotContain(KeyLine("$KEY_Use", "dw_show_way"), waiting);

            // Allowing three times the delay keeps a slightly late respawn from failing, while the
            // next assert proves it did not come early.
            Assert.True(RunUntil(host, () => Workers().Length > 0, delay * 3f));
            Assert.True(Time.time - killedAt >= delay, $"respawned {Time.time - killedAt:0.0}s after the kill");
            WorkerBrain second = Assert.Single(Workers());
            Assert.Equal(look, Look(second));
            Assert.Equal(bed.BedId, second.BedId);
        }

        [Fact]
        public void WorkerInTheWorldsZdosIsNotSpawnedTwiceWhileUnloaded()
        {
            Host host = Host.Start(new[] { ("Workers", "RespawnDelay", "5") });
            WorkerBed bed = host.Place(WorkerRoles.Woodcutter.BedPrefab, -40f, 25f).GetComponent<WorkerBed>();
            host.Run(1f);
            WorkerBrain worker = Assert.Single(Workers());
            ZDO zdo = Zdo(worker);

            ZNetScene.instance.Unload(worker.gameObject);
            // Four respawn delays pass with the worker unloaded; a single spawn line shows the bed
            // counted the worker's object still in the world and did not replace it.
            host.Run(WorkerConfig.RespawnDelay.Value * 4f);
            Assert.Empty(Workers());
            Assert.Single(_log, l => l.Contains(" Dvergr spawned at "));

            // Loading the same object back gives the one worker again, still bound to the bed, and
            // the bed stops waiting.
            WorkerBrain back = ZNetScene.instance.Load(zdo).GetComponent<WorkerBrain>();
            host.Run(1f);
            Assert.Same(back, Assert.Single(Workers()));
            Assert.Equal(bed.BedId, back.BedId);
            Assert.DoesNotContain(En("dw_status_waiting_for_worker"), Hover(host, bed.transform.position));
        }

        [Fact]
        public void RemovedBedDespawnsItsWorkerAfterItsChecksOnlyWhileTheHomeIsLoadedDroppingItsCargo()
        {
            Host host = Host.Start();
            WorkerRole role = WorkerRoles.Woodcutter;
            Vector3 home = host.Place(role.BedPrefab, 12f, -20f).transform.position;
            host.Run(1f);
            WorkerBrain worker = Assert.Single(Workers());
            ItemDrop wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>();
            // One more than a full stack and three over, so the cargo spans two stacks and all of
            // it must reach the ground.
            int carried = wood.m_itemData.m_shared.m_maxStackSize + 3;
            worker.GetComponent<Humanoid>().GetInventory().AddItem(wood.gameObject, carried);

            // With the player far off, the bed's zone is not loaded: a bed missing there is not gone.
            host.MovePlayer(home.x + ZoneSystem.instance.m_activeRadius * 2f, home.z);
            // Removal of the bed is asserted through the returned name, which begins with the
            // bed's prefab name.
            Assert.StartsWith(role.BedPrefab, host.Remove(home.x, home.z));
            // Forty seconds with the home unloaded do not remove the worker.
            host.Run(40f);
            Assert.Single(Workers());

            host.MovePlayer(home.x, home.z + 10f);
            float back = Time.time;
            Assert.True(RunUntil(host, () => Workers().Length == 0, 40f));
            // The despawn comes 20 to 30 seconds after the player returns, so the checks run only
            // while the home is loaded.
            Assert.InRange(Time.time - back, 20f, 30f);
            Assert.Contains($"Despawning {role.Name} Dvergr: bed removed", _log);
            // All carried wood, across both stacks, is dropped on the ground.
            Assert.Equal(carried, OnGround("Wood"));
        }

        [Fact]
        public void OfTwoWorkersOfOneBedTheYoungerDespawns()
        {
            Host host = Host.Start();
            WorkerBed bed = host.Place(WorkerRoles.Woodcutter.BedPrefab, -25f, 18f).GetComponent<WorkerBed>();
            host.Run(1f);
            WorkerBrain first = Assert.Single(Workers());
            // The first worker's birth stamp, against which the second is made younger or older.
            long born = Zdo(first).GetLong(WorkerBed.BornKey);

            // A second worker of the same bed, as a save may bring back, born after or before the first.
            WorkerBrain Second(long bornAt)
            {
                GameObject go = host.Place(Look(first), -22f, 18f);
                Zdo(go).Set(WorkerBed.BedIdKey, bed.BedId);
                Zdo(go).Set(WorkerBed.BornKey, bornAt);
                Zdo(go).Set(WorkerBed.HomeKey, bed.transform.position);
                return go.GetComponent<WorkerBrain>();
            }

            // A second worker born one tick later is the younger, so it despawns and the first
            // stays, with a duplicate line in the log.
            Second(born + 1);
            host.Run(1f);
            Assert.Same(first, Assert.Single(Workers()));
            Assert.Contains(_log, l => l.EndsWith(": duplicate worker"));

            // Born one tick before the first, this one is older, so now the first despawns and
            // this one is kept.
            WorkerBrain older = Second(born - 1);
            host.Run(15f);
            Assert.Same(older, Assert.Single(Workers()));
        }

        [Fact]
        public void BedHoverTextShowsTitleStatusWhereTheWorkerIsChestsInRangeAndKeysInEnglish()
        {
            Host host = Host.Start();
            WorkerRole role = WorkerRoles.Blacksmith;
            WorkerBed bed = host.Place(role.BedPrefab, 38f, -20f).GetComponent<WorkerBed>();
            // An input chest 5 m from the bed counts as in range.
            host.Place("DW_InputChest", 33f, -20f);
            host.Run(1f);
            WorkerBrain worker = Assert.Single(Workers());
            Vector3 at = bed.transform.position;

            // Horizontal distance √(6² + 6²) ≈ 8.49 rounds to 8, toward the south-west because
            // both x and z are negative, and 3 m above: the line must read "8 … south-west, 3 …
            // above".
            Vector3 offset = new Vector3(-6f, 3f, -6f);
            worker.transform.position = at + offset;
            string raw = host.Hover(at.x, at.z);
            string[] lines = Host.Plain(raw).Split('\n');
            // Every token must be localized: no raw "$" key is left in the hover text.
            Assert.DoesNotContain("$", raw);
            Assert.Equal(En("dw_bed_title", En(role.WorkerName)), lines[0]);
            Assert.Equal(Text.Show(worker.GetStatus()), lines[1]);
            Assert.Equal(En("dw_worker_where",
                En("dw_distance_direction", Mathf.RoundToInt(Utils.DistanceXZ(offset, Vector3.zero)).ToString(), En("dw_south_west")) + ", " +
                En("dw_distance_direction", Mathf.RoundToInt(offset.y).ToString(), En("dw_above"))), lines[2]);
            Assert.Equal(En("dw_input_chests_in_range", "1"), lines[3]);
            // No output chest in range, and the line is marked required.
            Assert.Equal(En("dw_output_chests_in_range", "0") + " " + En("dw_required"), lines[4]);
            Assert.Equal(KeyLine("$KEY_Use", "dw_show_way"), lines[5]);
            Assert.Equal(KeyLine("$KEY_AltPlace + $KEY_Use", "dw_take_break"), lines[6]);
            string[] rawLines = raw.Split('\n');
            // The text before the first '>' is each line's opening markup; the input and output
            // chest lines must begin with different markup.
            Assert.NotEqual(rawLines[3].Substring(0, rawLines[3].IndexOf('>')), rawLines[4].Substring(0, rawLines[4].IndexOf('>')));

            // At (1, -3, 1) the 1.4 m horizontal offset is left out and only "3 below" shows; at
            // (1, 1, -1) neither offset is reported, giving "right here".
            worker.transform.position = at + new Vector3(1f, -3f, 1f);
            Assert.Equal(En("dw_worker_where", En("dw_distance_direction", "3", En("dw_below"))), Hover(host, at)[2]);
            worker.transform.position = at + new Vector3(1f, 1f, -1f);
            Assert.Equal(En("dw_worker_where", En("dw_right_here")), Hover(host, at)[2]);
        }

        [Fact]
        public void AltUseOnTheBedTogglesABreakThatHoldsOffNewRounds()
        {
            // A 5 second task interval, plus an output chest and two trees in reach, gives the
            // woodcutter work soon after it spawns.
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "5") });
            float interval = WorkerRoles.Woodcutter.Interval.Value;
            WorkerBed bed = host.Place(WorkerRoles.Woodcutter.BedPrefab, 10f, 10f).GetComponent<WorkerBed>();
            host.Place("DW_OutputChest", 13f, 10f);
            host.Place("Beech1", 20f, 14f);
            host.Place("Beech1", 4f, 16f);
            host.Run(1f);
            WorkerBrain worker = Assert.Single(Workers());
            Vector3 at = bed.transform.position;
            string name = En(WorkerRoles.Woodcutter.WorkerName);

            // The worker is not yet mid-round, so the break starts at once and the bed's paused
            // key is set.
            AltUse(host, at);
            Assert.Equal("[message] " + En("dw_msg_taking_break", name), _messages.Last());
            Assert.True(Zdo(bed).GetBool(WorkerBed.PausedKey));
            Assert.False(RunUntil(host, () => worker.IsWorking, 20f));
            Assert.Equal(En("dw_status_on_break"), Hover(host, at)[1]);
            Assert.Contains(KeyLine("$KEY_AltPlace + $KEY_Use", "dw_back_to_work"), Hover(host, at));

            AltUse(host, at);
            Assert.Equal("[message] " + En("dw_msg_back_to_work", name), _messages.Last());
            Assert.False(Zdo(bed).GetBool(WorkerBed.PausedKey));
            // Ending the break lets a round start within two task intervals.
            Assert.True(RunUntil(host, () => worker.IsWorking, interval * 2f));

            // Taking a break during a round only marks it for the round's end; the worker
            // finishes, then starts no new round for three intervals.
            AltUse(host, at);
            Assert.Equal("[message] " + En("dw_msg_break_after_round", name), _messages.Last());
            Assert.Contains(En("dw_break_after_round"), Hover(host, at));
            Assert.True(RunUntil(host, () => !worker.IsWorking, 60f));
            Assert.False(RunUntil(host, () => worker.IsWorking, interval * 3f));
            Assert.Equal(En("dw_on_break_until_told"), Hover(host, at)[2]);

            // Where a ward stands, nobody can change the worker's break.
            int shown = _messages.Count;
            new GameObject("ward").AddComponent<PrivateArea>().transform.position = at;
            AltUse(host, at);
            Assert.True(Zdo(bed).GetBool(WorkerBed.PausedKey));
            // Both the paused key and the message count stay unchanged: the toggle is refused
            // without a message.
            Assert.Equal(shown, _messages.Count);
        }

        [Fact]
        public void WorkerHoverShowsItsStatusAndBreakAndAltUseOnItTogglesTheBedsBreakUnlessTheBedIsFar()
        {
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "5") });
            WorkerBed bed = host.Place(WorkerRoles.Woodcutter.BedPrefab, 10f, 10f).GetComponent<WorkerBed>();
            host.Place("DW_OutputChest", 13f, 10f);
            host.Place("Beech1", 20f, 14f);
            host.Run(1f);
            WorkerBrain worker = Assert.Single(Workers());
            Assert.True(RunUntil(host, () => worker.IsWorking, 20f));

            string[] working = Hover(host, worker.transform.position);
            // While the worker works its hover shows just its status and the take-break key.
            Assert.Equal(new[] { Text.Show(worker.GetStatus()), KeyLine("$KEY_AltPlace + $KEY_Use", "dw_take_break") }, working);

            AltUse(host, worker.transform.position);
            Assert.Equal("[message] " + En("dw_msg_break_after_round", En(WorkerRoles.Woodcutter.WorkerName)), _messages.Last());
            Assert.True(bed.IsPaused);
            // The break is set on the bed, so the worker's hover adds the after-round line and
            // offers the back-to-work key.
            Assert.Equal(new[] { Text.Show(worker.GetStatus()), En("dw_break_after_round"), KeyLine("$KEY_AltPlace + $KEY_Use", "dw_back_to_work") },
                Hover(host, worker.transform.position));

            Assert.True(RunUntil(host, () => !worker.IsWorking, 60f));
            host.Run(1f);
            Assert.Equal(new[] { En("dw_status_on_break"), KeyLine("$KEY_AltPlace + $KEY_Use", "dw_back_to_work") },
                Hover(host, worker.transform.position));

            ZDO bedZdo = Zdo(bed);
            // With the bed unloaded, alt use on the worker cannot reach it: a too-far message
            // shows and the bed's stored paused value stays true.
            ZNetScene.instance.Unload(bed.gameObject);
            host.Run(Host.FrameTime);
            AltUse(host, worker.transform.position);
            Assert.Equal("[message] " + En("dw_msg_bed_too_far"), _messages.Last());
            Assert.True(bedZdo.GetBool(WorkerBed.PausedKey));
        }
    }
}
