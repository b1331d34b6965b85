/*
 * Checks the worker finder. Using a bed starts a marker, a trail and a glow that lead the player
 * to that bed's worker. Finding ends when the player arrives, on timeout, or after the worker has
 * been gone for LostAfter seconds, and it does not start when no worker is loaded. WithMessages
 * captures what the player is told so each step can be matched against the expected localized
 * line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DvergrWorkers.Beds;
using DvergrWorkers.Core;
using DvergrWorkers.Finder;
using StandInHost;
using TMPro;
using UnityEngine;
using Xunit;

namespace DvergrWorkers.Tests
{
    public class FinderTests
    {
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// This builds the exact line MessageHud.s_output receives for a player message, so the
        /// text can be compared with messages.Last().
        /// </summary>
        private static string Message(string token, WorkerBed bed) => "[message] " + Text.Show(Text.Of(token, bed.Role.WorkerName));

        /// <summary>
        /// A worker counts as glowing while MaterialMan holds an emission colour override for its
        /// object.
        /// </summary>
        private static bool Glows(WorkerBrain worker) => MaterialMan.instance.TryGetValue(worker.gameObject, EmissionColor, out _);

        /// <summary>Runs the test with the messages the player gets collected (not what workers say).</summary>
        private static void WithMessages(System.Action<List<string>> test)
        {
            var messages = new List<string>();
            System.Action<string> output = MessageHud.s_output;
            // Only lines prefixed "[message] " are kept, which leaves out other output routed
            // through the same hook.
            MessageHud.s_output = line =>
            {
                if (line.StartsWith("[message] ")) messages.Add(line);
            };
            try
            {
                test(messages);
            }
            finally
            {
                // The hook is static, so it is put back in the finally block; otherwise later
                // tests would still write to this list.
                MessageHud.s_output = output;
            }
        }

        [Fact]
        public void UseOnABedMarksTheWayToItsWorkerUntilThePlayerArrives() => WithMessages(messages =>
        {
            Host host = Host.Start();
            WorkerBed bed = host.Place("DW_WoodcutterBed", 0, 40).GetComponent<WorkerBed>();
            // Three seconds gives the bed time to spawn its worker before FindLoaded is called.
            host.Run(3);
            WorkerBrain worker = WorkerBrain.FindLoaded(bed.BedId);

            host.Use(0, 40, false);
            Assert.Equal(Message("$dw_msg_follow_arrows", bed), messages.Last());
            // While finding is on, the bed's hover text offers to stop showing the way.
            Assert.Contains(Localization.instance.Localize("$dw_stop_showing_way"), host.Hover(0, 40));

            host.MovePlayer(0, 20);
            host.Run(0.5f);
            GameObject marker = GameObject.Find("DW_FinderMarker");
            float distance = Vector3.Distance(host.Player.transform.position, worker.transform.position);
            // The marker label is the localized worker name, a newline, then the distance rounded
            // to whole metres.
            Assert.Equal(Localization.instance.Localize(bed.Role.WorkerName) + "\n" + Mathf.RoundToInt(distance) + " m",
                Host.Plain(marker.GetComponentInChildren<TextMeshProUGUI>().text));
            // The trail runs from near the player to the worker (as it stood at the last repath, half a second at most).
            LineRenderer trail = GameObject.Find("DW_FinderTrail").GetComponent<LineRenderer>();
            Assert.True(trail.positionCount >= 2);
            Assert.True(Utils.DistanceXZ(trail.GetPosition(trail.positionCount - 1), worker.transform.position) < 1f);
            Assert.True(Utils.DistanceXZ(trail.GetPosition(0), host.Player.transform.position) < distance / 2f);
            Assert.True(Glows(worker));

            Vector3 at = worker.transform.position;
            // Standing half the arrive distance from the worker is well inside the threshold, so
            // the next short run ends the finding.
            host.MovePlayer(at.x, at.z - WorkerConfig.FinderArriveDistance.Value / 2f);
            host.Run(0.1f);
            Assert.Equal(Message("$dw_msg_found", bed), messages.Last());
            Assert.Null(GameObject.Find("DW_FinderMarker"));
            Assert.Null(GameObject.Find("DW_FinderTrail"));
            Assert.False(Glows(worker));
            Assert.Contains(Localization.instance.Localize("$dw_show_way"), host.Hover(0, 40));
        });

        [Fact]
        public void FindingStopsAfterTheTimeoutOrOnceTheWorkerIsLostAndDoesNotStartForAMissingWorker() => WithMessages(messages =>
        {
            Host host = Host.Start(new[] { ("Finder", "Timeout", "10") });
            WorkerBed bed = host.Place("DW_WoodcutterBed", 0, 40).GetComponent<WorkerBed>();
            host.Run(3);
            float timeout = WorkerConfig.FinderTimeout.Value;

            host.Use(0, 40, false);
            // Running for timeout − 1 and then 2 more seconds brackets the 10-second timeout set
            // at Start.
            host.Run(timeout - 1f);
            Assert.True(WorkerFinder.IsFinding(bed.BedId));
            host.Run(2f);
            Assert.Equal(Message("$dw_msg_stopped_showing", bed), messages.Last());
            Assert.False(WorkerFinder.IsFinding(bed.BedId));

            // The worker goes; finding waits LostAfter seconds for it, then gives up.
            float lostAfter = (float)typeof(WorkerFinder).GetField("LostAfter", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            host.Use(0, 40, false);
            host.Run(1f);
            ZNetScene.instance.Destroy(WorkerBrain.FindLoaded(bed.BedId).gameObject);
            // During the LostAfter grace period finding stays on but the marker is gone; 2 more
            // seconds pass the limit.
            host.Run(lostAfter - 1f);
            Assert.True(WorkerFinder.IsFinding(bed.BedId));
            Assert.Null(GameObject.Find("DW_FinderMarker"));
            host.Run(2f);
            Assert.Equal(Message("$dw_msg_lost_track", bed), messages.Last());
            Assert.False(WorkerFinder.IsFinding(bed.BedId));

            // The worker was destroyed, so a new use reports it is not around and never starts
            // finding.
            host.Use(0, 40, false);
            Assert.Equal(Message("$dw_msg_not_around", bed), messages.Last());
            Assert.False(WorkerFinder.IsFinding(bed.BedId));
        });
    }
}
