/*
 * Tests the tree farmer role. Seeds in an input chest near the bed must end up planted as saplings
 * within JobRadius of the bed, counted per family by the shared name of the seed each one
 * requires. The second test sets MaxTrees to 6 and adds a wall, a patch of cultivated ground and a
 * grown Beech1. Saplings must keep TreeBuildingClearance from every non-plant piece, avoid
 * cultivated soil and stop at the cap, with the unused seeds left in the chest.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Roles.Farmer;
using DvergrWorkers.Roles.TreeFarmer;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class TreeFarmerTests
    {
        /// <summary>
        /// Collects every Plant that PlantCatalogue classes as a tree, which here means the
        /// saplings the worker planted.
        /// </summary>
        private static List<Plant> Saplings() =>
            Object.FindObjectsOfType<Plant>().Where(p => PlantCatalogue.Of(p.gameObject).IsTree).ToList();

        [Fact]
        public void TreeSeedsFromTheInputChestEndAsSaplingsInTheArea()
        {
            Host host = StartPlanter("TreeFarmer");
            GameObject input = host.Place("DW_InputChest", 13, 10);
            host.Put("BeechSeeds", 3, 13, 10);
            host.Put("PineCone", 2, 13, 10);

            host.Run(80);

            List<Plant> saplings = Saplings();
            var byFamily = saplings.GroupBy(p => PlantCatalogue.Of(p.gameObject).RequiredShared).ToDictionary(g => g.Key, g => g.Count());
            // Every seed is planted: 3 beech and 2 pine saplings, keyed by the shared name of the
            // seed each one needs.
            Assert.Equal(new Dictionary<string, int> { [SharedName("BeechSeeds")] = 3, [SharedName("PineCone")] = 2 }, byFamily);
            Assert.Equal(0, Count(input, "BeechSeeds") + Count(input, "PineCone"));
            // The bed's spot; y does not matter because DistanceXZ ignores height.
            Vector3 home = new Vector3(10f, 0f, 10f);
            foreach (Plant sapling in saplings)
            {
                Assert.True(Utils.DistanceXZ(sapling.transform.position, home) <= WorkerConfig.JobRadius.Value);
            }
            TreeFarmerWorker worker = Worker<TreeFarmerWorker>();
            // With the chest emptied of tree seeds, the worker reports that it is waiting for
            // them.
            Assert.Equal("$dw_status_waiting_for_tree_seeds", worker.GetStatus());
        }

        [Fact]
        public void SaplingsKeepClearOfPiecesAndCultivatedGroundAndStopAtMaxTrees()
        {
            Host host = StartPlanter("TreeFarmer", ("TreeFarmer", "MaxTrees", "6"));
            GameObject input = host.Place("DW_InputChest", 13, 10);
            host.Place("wood_wall", 10, 18);
            // A cultivated patch of 2.5 m radius that no sapling may land on.
            Heightmap.Cultivate(new Vector3(2f, 0f, 6f), 2.5f);
            host.Place("Beech1", 20, 24);
            host.Put("BirchSeeds", 20, 13, 10);

            host.Run(80);

            int max = WorkerConfig.MaxTrees.Value;
            List<Plant> saplings = Saplings();
            // Saplings stop one short of MaxTrees, 5 of 6 here, with the placed Beech1 taking the
            // remaining place.
            Assert.Equal(max - 1, saplings.Count);
            // The seeds left equal 20 minus those planted: 15 when 5 saplings stand.
            Assert.Equal(20 - saplings.Count, Count(input, "BirchSeeds"));
            float clearance = WorkerConfig.TreeBuildingClearance.Value;
            // Plants are pieces too, so they are excluded before the clearance check.
            List<Piece> pieces = Object.FindObjectsOfType<Piece>().Where(p => p.GetComponent<Plant>() == null).ToList();
            foreach (Plant sapling in saplings)
            {
                Vector3 p = sapling.transform.position;
                Assert.All(pieces, piece => Assert.True(Utils.DistanceXZ(piece.transform.position, p) >= clearance));
                Assert.False(Heightmap.FindHeightmap(p).IsCultivated(p));
            }
            TreeFarmerWorker worker = Worker<TreeFarmerWorker>();
            // The cap is reached, so the status reports the forest as full rather than a lack of
            // seeds.
            Assert.Equal("$dw_status_forest_full", worker.GetStatus());
        }
    }
}
