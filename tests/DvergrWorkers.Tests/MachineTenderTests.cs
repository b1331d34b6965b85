/*
 * Checks the machine-tending roles: carrying ore and fuel from the input chest into a Smelter-type
 * machine and its products into the output chest, stopping at the machine's maxima, sharing stock
 * between workers and machines, serving a charcoal kiln before the smelter it feeds, taking from
 * output chests only when allowed, and reporting what is missing. Layouts spread far apart in x or
 * z keep each worker to its own chests and machines, and TaskInterval overrides of 5 or 60 seconds
 * set how often each worker acts.
 */
using System.Linq;
using DvergrWorkers.Core;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class MachineTenderTests
    {
        /// <summary>The role's worker, once its bed has spawned it.</summary>
        private static WorkerBrain WorkerOf(Host host, string role)
        {
            // One second of running gives the bed time to spawn its worker; Single then fails if
            // the role has none or more than one.
            host.Run(1f);
            return Object.FindObjectsOfType<WorkerBrain>().Single(w => w.Role.Name == role);
        }

        [Theory]
        [InlineData("Blacksmith", "smelter", "CopperOre")]
        [InlineData("Barley", "windmill", "Barley")]
        [InlineData("Flax", "piece_spinningwheel", "Flax")]
        public void WhatGoesIntoTheInputChestComesOutOfTheMachineIntoTheOutputChest(string role, string machineName, string ore)
        {
            Host host = Host.Start(new[] { (role, "TaskInterval", "5") });
            host.SetTime(8);
            host.Place("DW_" + role + "Bed", 10, 10);
            GameObject input = host.Place("DW_InputChest", 13, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 13);
            Smelter machine = host.Place(machineName, 18, 12).GetComponent<Smelter>();
            const int ores = 2;
            host.Put(ore, ores, 13, 10);
            // Fuel goes in only for machines that burn something, at m_fuelPerProduct per ore, so
            // 2 ores need 2 × m_fuelPerProduct.
            if (machine.m_fuelItem != null)
            {
                host.Put(machine.m_fuelItem.name, ores * machine.m_fuelPerProduct, 13, 10);
            }
            string product = machine.m_conversion.Single(c => c.m_from.name == ore).m_to.name;

            // Forty seconds for fetching and delivery plus the processing time for both ores.
            host.Run(40 + ores * machine.m_secPerProduct);

            Assert.Equal(0, Count(input, ore));
            Assert.Equal(ores, Count(output, product));
        }

        [Fact]
        public void FuelAndOreGoInOnlyUpToTheMachinesMaximaInTheOrderOfItsRecipes()
        {
            Host host = Host.Start(new[] { ("Blacksmith", "TaskInterval", "60") });
            host.SetTime(8);
            host.Place("DW_BlacksmithBed", 10, 10);
            GameObject input = host.Place("DW_InputChest", 13, 10);
            host.Place("DW_OutputChest", 13, 13);
            Smelter smelter = host.Place("smelter", 18, 12).GetComponent<Smelter>();
            string fuel = smelter.m_fuelItem.name;
            string first = smelter.m_conversion[0].m_from.name, second = smelter.m_conversion[1].m_from.name;
            // The player has put some fuel and ore in already.
            const int fuelIn = 5, oreIn = 2;
            // The player's fuel and ore go straight in through the machine's RPCs, so the worker
            // finds it part full.
            for (int i = 0; i < fuelIn; i++) smelter.m_nview.InvokeRPC("RPC_AddFuel");
            for (int i = 0; i < oreIn; i++) smelter.m_nview.InvokeRPC("RPC_AddOre", second, false);
            int fuelRoom = smelter.m_maxFuel - fuelIn, oreRoom = smelter.m_maxOre - oreIn;
            // firstOre leaves exactly 3 slots of room, which is all of the second ore that may go
            // in; if m_maxOre were 10, oreRoom would be 8, firstOre 5, and 3 of the 10 second ores
            // would be taken, leaving 7.
            int firstOre = oreRoom - 3, secondOre = smelter.m_maxOre;
            // A full m_maxFuel is offered, more than the fuelRoom left, so the fuel left in the
            // chest must equal fuelIn.
            host.Put(fuel, smelter.m_maxFuel, 13, 10);
            host.Put(second, secondOre, 13, 10);
            host.Put(first, firstOre, 13, 10);
            WorkerBrain worker = WorkerOf(host, "Blacksmith");

            RunRound(host, worker, 120f);

            // Full, with nothing made yet, and the rest left in the chest: the first recipe's ore
            // all taken, the second's only what room was left.
            Assert.Equal(smelter.m_maxFuel, smelter.GetFuel());
            Assert.Equal(smelter.m_maxOre, smelter.GetQueueSize());
            Assert.Equal(smelter.m_maxFuel - fuelRoom, Count(input, fuel));
            Assert.Equal(0, Count(input, first));
            Assert.Equal(secondOre - (oreRoom - firstOre), Count(input, second));
            // The idle status reports how many items were handled, fuelRoom + oreRoom in total.
            Assert.Equal(Text.Of("$dw_status_idle_handled", fuelRoom + oreRoom), worker.GetStatus());
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(true, true)]
        [InlineData(false, true)]
        public void AnOutputChestIsTakenFromOnlyWithTheSettingOnAndAProducersBedNearby(bool setting, bool producerBed)
        {
            // The three rows cover the setting alone, both together, and the producer bed alone;
            // only both together allow taking.
            Host host = Host.Start(new[] { ("Barley", "TaskInterval", "60"), ("Workers", "TakeFromOutputChests", setting.ToString()) });
            host.SetTime(8);
            host.Place("DW_BarleyBed", 10, 10);
            host.Place("DW_InputChest", 13, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 13);
            Smelter windmill = host.Place("windmill", 18, 12).GetComponent<Smelter>();
            // All 20 barley are in the output chest, not the input chest, so the miller can use
            // them only by taking from output.
            host.Put("Barley", 20, 13, 13);
            if (producerBed)
            {
                // The Farmer grows barley.
                Assert.Contains(SharedName("Barley"), WorkerRoles.Farmer.Produces);
                host.Place("DW_FarmerBed", 5, 5);
            }
            WorkerBrain worker = WorkerOf(host, "Barley");

            host.Run(30);

            bool taken = setting && producerBed;
            // Fewer than 20 left in the output chest, and barley in the windmill's queues, both
            // mean it was taken.
            Assert.Equal(taken, Count(output, "Barley") < 20);
            Assert.Equal(taken, windmill.GetQueueSize() + windmill.GetProcessedQueueSize() > 0);
            if (!taken)
            {
                // A worker refused the output chest reports it is waiting for the barley's shared
                // name.
                Assert.Equal(Text.Of("$dw_status_waiting_for", SharedName("Barley")), worker.GetStatus());
            }
        }

        [Fact]
        public void TwoWorkersShareTheStockTheyBothWantAndTwoBurnersShareTheFuel()
        {
            Host host = Host.Start(new[] { ("Barley", "TaskInterval", "60"), ("Blacksmith", "TaskInterval", "60") });
            host.SetTime(8);
            // Two millers with a windmill each, one input chest between them.
            host.Place("DW_BarleyBed", 10, 10);
            host.Place("DW_BarleyBed", 10, 16);
            host.Place("DW_InputChest", 13, 13);
            host.Place("DW_OutputChest", 7, 13);
            Smelter mill1 = host.Place("windmill", 20, 6).GetComponent<Smelter>();
            Smelter mill2 = host.Place("windmill", 20, 20).GetComponent<Smelter>();
            const int barley = 30;
            host.Put("Barley", barley, 13, 13);
            // Far off, a smith with a smelter and a blast furnace, and less coal than both would take.
            host.Place("DW_BlacksmithBed", 210, 10);
            host.Place("DW_InputChest", 213, 10);
            host.Place("DW_OutputChest", 213, 13);
            Smelter smelter = host.Place("smelter", 218, 8).GetComponent<Smelter>();
            Smelter furnace = host.Place("blastfurnace", 218, 16).GetComponent<Smelter>();
            // Coal equal to one smelter's m_maxFuel is less than both machines together would
            // take, so how it is split can be checked.
            int coal = smelter.m_maxFuel;
            Assert.True(coal < smelter.m_maxFuel + furnace.m_maxFuel);
            host.Put(smelter.m_fuelItem.name, coal, 213, 10);

            host.Run(30);

            // Thirty barley between two mills must split 15 and 15, counting both waiting and
            // processed queues.
            Assert.Equal(barley / 2, mill1.GetQueueSize() + mill1.GetProcessedQueueSize());
            Assert.Equal(barley / 2, mill2.GetQueueSize() + mill2.GetProcessedQueueSize());
            // Each burner must get half the coal rather than the first one filling up.
            Assert.Equal(coal / 2, smelter.GetFuel());
            Assert.Equal(coal / 2, furnace.GetFuel());
        }

        [Fact]
        public void AKilnWhoseCoalFeedsASmelterIsServedFirst()
        {
            Host host = Host.Start(new[] { ("Blacksmith", "TaskInterval", "60") });
            host.SetTime(8);
            host.Place("DW_BlacksmithBed", 10, 10);
            host.Place("DW_InputChest", 13, 10);
            host.Place("DW_OutputChest", 13, 13);
            // The smelter is the nearer one.
            Smelter smelter = host.Place("smelter", 16, 10).GetComponent<Smelter>();
            Smelter kiln = host.Place("charcoal_kiln", 22, 20).GetComponent<Smelter>();
            // The kiln's only product is the smelter's fuel, which is what makes it the smelter's
            // feeder.
            Assert.Equal(smelter.m_fuelItem.name, kiln.m_conversion.Single().m_to.name);
            host.Put("Wood", 5, 13, 10);
            host.Put(smelter.m_fuelItem.name, 5, 13, 10);
            host.Put(smelter.m_conversion[0].m_from.name, 5, 13, 10);

            // The loop polls every 0.2 s for up to 40 s and stops as soon as the smelter has fuel;
            // at every step, fuel in the smelter requires the kiln to have a queue already.
            for (float t = 0f; t < 40f && smelter.GetFuel() == 0f; t += 0.2f)
            {
                host.Run(0.2f);
                Assert.True(smelter.GetFuel() == 0f || kiln.GetQueueSize() > 0, "the smelter was fed before the kiln");
            }
            Assert.True(smelter.GetFuel() > 0f);
        }

        [Fact]
        public void WithoutItsMachinesOrAChestTheWorkerSaysWhatIsMissing()
        {
            Host host = Host.Start(new[] { ("Blacksmith", "TaskInterval", "5"), ("Barley", "TaskInterval", "5"), ("Flax", "TaskInterval", "5") });
            host.SetTime(8);
            // Each with its chests and without its machine (another kind's machine beside the smith).
            host.Place("DW_BlacksmithBed", 10, 10);
            host.Place("DW_InputChest", 13, 10);
            host.Place("DW_OutputChest", 13, 13);
            host.Place("windmill", 18, 12);
            host.Place("DW_BarleyBed", 110, 10);
            host.Place("DW_InputChest", 113, 10);
            host.Place("DW_OutputChest", 113, 13);
            host.Place("DW_FlaxBed", 210, 10);
            host.Place("DW_InputChest", 213, 10);
            host.Place("DW_OutputChest", 213, 13);
            // A spinner with its wheel and some flax, but only an input chest.
            host.Place("DW_FlaxBed", 10, 210);
            host.Place("DW_InputChest", 13, 210);
            host.Place("piece_spinningwheel", 18, 212);
            host.Put("Flax", 5, 13, 210);

            host.Run(15);

            // A worker's status is the second line of its plain hover text.
            string Status(float x, float z) => Host.Plain(host.Hover(x, z)).Split('\n')[1];
            Assert.Equal(Text.Show("$dw_status_no_smelters"), Status(10, 10));
            Assert.Equal(Text.Show("$dw_status_no_windmill"), Status(110, 10));
            Assert.Equal(Text.Show("$dw_status_no_spinning_wheel"), Status(210, 10));
            // This spinner has its wheel and flax, so the only thing missing is an output chest.
            Assert.Equal(Text.Show("$dw_status_needs_output_chest"), Status(10, 210));
        }
    }
}
