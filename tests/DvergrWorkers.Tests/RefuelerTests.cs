/*
 * Tests the refueler role in a hosted world. Each test places a bed, an input chest stocked with
 * wood and some fires, runs the host for a set number of seconds, then compares fire fuel and
 * chest contents. The second test places several fires that must be ignored next to one low fire:
 * one already above the threshold, one instantiated outside host.Place, and a torch whose fuel the
 * chest lacks. It checks that only the low fire is fed and that the worker then reports waiting
 * for the torch's fuel.
 */
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Roles.Refueler;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class RefuelerTests
    {
        /// <summary>
        /// Writes the fuel value straight onto the fire's ZDO, which is where GetFuel reads it
        /// from, so a fire can start above the threshold without ever being fed.
        /// </summary>
        private static void SetFuel(Fireplace fire, float fuel) => fire.m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

        [Fact]
        public void ALowFireInTheAreaIsRefuelledFromTheInputChest()
        {
            // A 5 s task interval fits several rounds into the 40 s run below.
            Host host = Host.Start(new[] { ("Refueler", "TaskInterval", "5") });
            // Sets the clock to hour 10, daytime, so a night interruption cannot end the round.
            host.SetTime(10);
            host.Place("DW_RefuelerBed", 10, 10);
            GameObject chest = host.Place("DW_InputChest", 13, 10);
            host.Put("Wood", 30, 13, 10);
            Fireplace fire = host.Place("fire_pit", 16, 14).GetComponent<Fireplace>();
            float before = fire.GetFuel();
            // A freshly placed fire_pit must already be at or below RefuelBelow times its maximum,
            // or this test would pass with no refuelling at all.
            Assert.True(before <= fire.m_maxFuel * WorkerConfig.RefuelBelow.Value);

            host.Run(40);

            // Full again, and the chest is down by what went in (give or take what burned meanwhile).
            Assert.True(fire.GetFuel() > fire.m_maxFuel - 1f);
            // The wood taken from the 30 in the chest must equal the fuel gained, plus up to 0.5
            // for what burned meanwhile. For example, a fire going from 2 to 10 fuel leaves the
            // chest 8 logs down.
            Assert.InRange(30 - Count(chest, "Wood"), fire.GetFuel() - before, fire.GetFuel() - before + 0.5f);
        }

        [Fact]
        public void FiresAboveTheThresholdPlacedByTheWorldOrOfAFuelTheChestsLackAreLeftAlone()
        {
            Host host = Host.Start(new[] { ("Refueler", "TaskInterval", "5") });
            host.SetTime(10);
            host.Place("DW_RefuelerBed", 10, 10);
            GameObject chest = host.Place("DW_InputChest", 13, 10);
            host.Put("Wood", 30, 13, 10);
            Fireplace low = host.Place("fire_pit", 16, 14).GetComponent<Fireplace>();
            Fireplace above = host.Place("fire_pit", 4, 14).GetComponent<Fireplace>();
            SetFuel(above, above.m_maxFuel * WorkerConfig.RefuelBelow.Value + 1f);
            // Instantiated directly rather than through host.Place, so it is not a player-placed
            // piece.
            Fireplace wild = Object.Instantiate(ZNetScene.instance.GetPrefab("fire_pit"), Host.Ground(10, 18), Quaternion.identity)
                .GetComponent<Fireplace>();
            Fireplace torch = host.Place("piece_groundtorch", 6, 6).GetComponent<Fireplace>();
            // Snapshots each ignored fire's fuel now; afterwards each may only hold level or burn
            // down.
            var leftAlone = new[] { above, wild, torch }.ToDictionary(f => f, f => f.GetFuel());

            host.Run(60);

            Assert.True(low.GetFuel() > low.m_maxFuel - 1f);
            foreach (var (fire, fuel) in leftAlone)
            {
                Assert.True(fire.GetFuel() <= fuel);
            }
            // The wood fire done, the next round finds only the torch low, with no resin to hand.
            RefuelerWorker worker = Worker<RefuelerWorker>();
            // The expected status is the waiting-for key filled with the shared name of the
            // torch's own fuel item.
            Assert.Equal(Text.Of("$dw_status_waiting_for", torch.m_fuelItem.m_itemData.m_shared.m_name), worker.GetStatus());
        }
    }
}
