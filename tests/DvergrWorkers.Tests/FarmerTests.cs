/*
 * Checks the farmer role: planting seeds from the input chest onto cultivated ground, harvesting
 * ripe crops into the output chest, falling back to raw produce once seeds drop to the reserve,
 * and doing nothing without open tilled soil. Plants and Cultivated query the live scene and
 * heightmap, so the assertions check world state after host.Run rather than the worker's own
 * record of what it did.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Roles.Farmer;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class FarmerTests
    {
        /// <summary>
        /// This returns every Plant in the scene; the tests place no other plants, so each one
        /// found was set by the worker.
        /// </summary>
        private static List<Plant> Plants() => Object.FindObjectsOfType<Plant>().ToList();

        private static bool Cultivated(Vector3 p) => Heightmap.FindHeightmap(p).IsCultivated(p);

        [Fact]
        public void SeedsFromTheInputChestArePlantedOnCultivatedGroundAndARipeCropEndsInTheOutputChest()
        {
            // StartPlanter is the shared setup that starts the host with the given role's bed.
            Host host = StartPlanter("Farmer");
            GameObject input = host.Place("DW_InputChest", 13, 10);
            GameObject output = host.Place("DW_OutputChest", 13, 12);
            // A small patch: the seeds fill it and stay above the reserve, so the harvest is not
            // planted for seed.
            Heightmap.Cultivate(new Vector3(18f, 0f, 18f), 1.5f);
            Pickable ripe = host.Place("Pickable_Carrot", 18, 17).GetComponent<Pickable>();
            int yield = ripe.m_amount;
            int seeds = 30;
            host.Put("CarrotSeeds", seeds, 13, 10);

            host.Run(60);

            List<Plant> plants = Plants();
            Assert.NotEmpty(plants);
            // More than the reserve left means the 30 seeds were never run down far enough for the
            // carrot harvest to be used as seed.
            Assert.True(Count(input, "CarrotSeeds") > WorkerConfig.SeedReserve.Value);
            // Each seed taken from the chest must match exactly one new sapling: 30 minus what
            // remains equals the plant count.
            Assert.Equal(seeds - Count(input, "CarrotSeeds"), plants.Count);
            foreach (Plant plant in plants)
            {
                Assert.True(Cultivated(plant.transform.position));
                Assert.Equal("sapling_carrot", Utils.GetPrefabName(plant.gameObject));
                // No two saplings may be closer than m_growRadius, or they would block each
                // other's growth.
                Assert.All(plants.Where(p => p != plant),
                    other => Assert.True(Utils.DistanceXZ(other.transform.position, plant.transform.position) >= plant.m_growRadius));
            }
            // The Unity == null check is true once the picked object has been destroyed.
            Assert.True(ripe == null);
            Assert.Equal(yield, Count(output, "Carrot"));
        }

        [Fact]
        public void OnceACropsSeedsFallToTheReserveItsRawProduceIsPlanted()
        {
            // One planting a batch, on two one-spot patches: the first takes a seed while there are
            // more than the reserve, the second the raw carrot.
            Host host = StartPlanter("Farmer", ("Farmer", "PlantsPerTrip", "1"));
            GameObject input = host.Place("DW_InputChest", 13, 10);
            host.Place("DW_OutputChest", 13, 12);
            // A radius of 0.3 gives each patch room for one sapling only.
            Heightmap.Cultivate(new Vector3(18f, 0f, 18f), 0.3f);
            Heightmap.Cultivate(new Vector3(20f, 0f, 18f), 0.3f);
            int reserve = WorkerConfig.SeedReserve.Value;
            host.Put("CarrotSeeds", reserve + 1, 13, 10);
            host.Put("Carrot", 3, 13, 10);

            host.Run(60);

            List<PlantType> planted = Plants().Select(p => PlantCatalogue.Of(p.gameObject)).ToList();
            Assert.Equal(2, planted.Count);
            Assert.Single(planted, t => !t.Raw && t.RequiredShared == SharedName("CarrotSeeds"));
            Assert.Single(planted, t => t.Raw && t.RequiredShared == SharedName("Carrot"));
            Assert.Equal(reserve, Count(input, "CarrotSeeds"));
            Assert.Equal(2, Count(input, "Carrot"));
        }

        [Fact]
        public void NothingIsPlantedOrHarvestedOffOpenCultivatedGround()
        {
            Host host = StartPlanter("Farmer");
            GameObject input = host.Place("DW_InputChest", 13, 10);
            host.Place("DW_OutputChest", 13, 12);
            // Enough of every crop's seed that only the ground is missing.
            var seeds = PlantCatalogue.Crops.Where(t => !t.Raw).Select(t => t.RequiredShared).Distinct().ToList();
            foreach (string shared in seeds)
            {
                string item = ObjectDB.instance.m_items.First(i => i.GetComponent<ItemDrop>().m_itemData.m_shared.m_name == shared).name;
                host.Put(item, WorkerConfig.SeedReserve.Value + 2, 13, 10);
            }
            // The total stack count is recorded so the test can show the worker took nothing from
            // the chest.
            int stock = Chest(input).GetAllItems().Sum(i => i.m_stack);
            Pickable wild = host.Place("Pickable_Carrot", 16, 16).GetComponent<Pickable>();
            ItemDrop loose = host.Drop("CarrotSeeds", 3, 8, 16);

            host.Run(40);

            FarmerWorker worker = Worker<FarmerWorker>();
            Assert.Equal("$dw_status_no_tilled_soil", worker.GetStatus());
            Assert.Empty(Plants());
            Assert.Equal(stock, Chest(input).GetAllItems().Sum(i => i.m_stack));
            // A wild pickable and loose seeds on untilled ground must be left untouched.
            Assert.True(wild != null && !wild.m_picked);
            Assert.True(loose != null);

            // A patch, half of it under a roof: only its open part is planted.
            Heightmap.Cultivate(new Vector3(22f, 0f, 18f), 2.5f);
            host.Place("wood_roof", 22, 20);
            int roofMask = LayerMask.GetMask("piece");
            host.Run(60);

            List<Plant> plants = Plants();
            Assert.NotEmpty(plants);
            foreach (Plant plant in plants)
            {
                Vector3 p = plant.transform.position;
                Assert.True(Cultivated(p));
                // The roof test casts upward from just above each sapling against the "piece"
                // layer; a hit would mean it was planted under cover.
                Assert.False(Physics.Raycast(p + Vector3.up * 0.2f, Vector3.up, 100f, roofMask));
            }
        }
    }
}
