/*
 * Tests the woodcutter role. Trees, stumps and output chests are placed around a bed and rounds
 * are run. The counts of trees, logs and stumps left, and each chest's contents, are then compared
 * with what the prefabs should drop. Yield walks a prefab's drop chain recursively to compute that
 * expected total, so no wood counts are hard-coded. Other tests cover an out-of-range chest
 * blocking rounds, the TreesPerRound and StumpsPerRound quotas, the order chests are filled in, a
 * full chest ending the round, and a tree in a pond being marked unreachable.
 */
using System.Collections.Generic;
using System.Linq;
using DvergrWorkers.Core;
using DvergrWorkers.Movement;
using DvergrWorkers.Roles.Woodcutter;
using StandInHost;
using UnityEngine;
using Xunit;
using static DvergrWorkers.Tests.TestWorld;

namespace DvergrWorkers.Tests
{
    public class WoodcutterTests
    {
        /// <summary>
        /// Sums stack sizes per shared name, so a chest holding two stacks of wood yields a single
        /// wood entry.
        /// </summary>
        private static Dictionary<string, int> Contents(GameObject chest) =>
            Chest(chest).GetAllItems()
                .GroupBy(i => i.m_shared.m_name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));

        /// <summary>What a tree, log or stump prefab gives once chopped all the way down, by shared name.</summary>
        private static Dictionary<string, int> Yield(GameObject prefab, bool stump = true, Dictionary<string, int> into = null)
        {
            // One dictionary is passed down the recursion, so every level adds into the same
            // totals.
            into ??= new Dictionary<string, int>();
            void Add(IEnumerable<ItemDrop.ItemData> drops)
            {
                foreach (ItemDrop.ItemData drop in drops)
                {
                    into[drop.m_shared.m_name] = into.GetValueOrDefault(drop.m_shared.m_name) + drop.m_stack;
                }
            }
            // A tree adds its own drops, then everything its log yields, then, when stump is set,
            // its stub's drops.
            if (prefab.GetComponent<TreeBase>() is TreeBase tree)
            {
                Add(tree.m_dropWhenDestroyed);
                Yield(tree.m_logPrefab, stump, into);
                if (stump) Yield(tree.m_stubPrefab, stump, into);
            }
            else if (prefab.GetComponent<TreeLog>() is TreeLog log)
            {
                Add(log.m_dropWhenDestroyed);
                // One sub-log per sub-log point; the loop variable is discarded because only the
                // number of points matters.
                foreach (Transform _ in log.m_subLogPoints) Yield(log.m_subLogPrefab, stump, into);
            }
            else
            {
                // Anything else, such as a stub, is read as a Destructible and contributes its own
                // drops.
                Add(prefab.GetComponent<Destructible>().m_dropWhenDestroyed);
            }
            return into;
        }

        private static int Trees() => UnityEngine.Object.FindObjectsOfType<TreeBase>().Length;
        private static int Logs() => UnityEngine.Object.FindObjectsOfType<TreeLog>().Length;
        /// <summary>
        /// Stumps are Destructibles of the Tree type; other destructibles are not counted.
        /// </summary>
        private static int Stumps() => UnityEngine.Object.FindObjectsOfType<Destructible>().Count(d => d.m_destructibleType == DestructibleType.Tree);

        [Fact]
        public void ATreeInTheAreaIsFelledSplitClearedAndItsWoodEndsInTheOutputChest()
        {
            // A 60 s interval leaves time for only one round within the 80 s below.
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "60") });
            host.Place("DW_WoodcutterBed", 10, 10);
            GameObject chest = host.Place("DW_OutputChest", 13, 10);
            host.Place("Pine1", 18, 16);
            Dictionary<string, int> expected = Yield(ZNetScene.instance.GetPrefab("Pine1"));

            host.Run(1);
            RunRound(host, Worker<WoodcutterWorker>(), 80);

            Assert.Equal(0, Trees());
            Assert.Equal(0, Logs());
            Assert.Equal(0, Stumps());
            // The chest holds exactly the full yield of tree, logs and stump, with nothing lost or
            // added.
            Assert.Equal(expected.OrderBy(e => e.Key), Contents(chest).OrderBy(e => e.Key));
            // The delivered count in the status sums every item delivered, not only wood.
            Assert.Equal(Text.Of("$dw_status_idle_delivered_wood", expected.Values.Sum()), Worker<WoodcutterWorker>().GetStatus());
        }

        [Fact]
        public void WithNoOutputChestInRangeNoRoundStarts()
        {
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "5") });
            host.Place("DW_WoodcutterBed", 10, 10);
            // The only output chest sits ten metres beyond JobRadius, so no round may start.
            host.Place("DW_OutputChest", 10 + WorkerConfig.JobRadius.Value + 10, 10);
            host.Place("Beech1", 14, 14);

            host.Run(30);

            WoodcutterWorker worker = Worker<WoodcutterWorker>();
            Assert.False(worker.IsWorking);
            Assert.Equal(1, Trees());
            Assert.Equal("$dw_status_needs_output_chest", worker.GetStatus());

            // A chest in range is what it was waiting for.
            host.Place("DW_OutputChest", 13, 10);
            // A round starts within two seconds once a chest is in range.
            host.Run(2);
            Assert.True(worker.IsWorking);
        }

        [Fact]
        public void ARoundFellsAtMostTreesPerRoundAndStumpsPerRoundZeroLeavesTheStumps()
        {
            Host host = Host.Start(new[]
            {
                ("Woodcutter", "TaskInterval", "600"), ("Woodcutter", "TreesPerRound", "1"), ("Woodcutter", "StumpsPerRound", "0"),
            });
            host.Place("DW_WoodcutterBed", 10, 10);
            GameObject chest = host.Place("DW_OutputChest", 13, 10);
            host.Place("Beech1", 18, 16);
            host.Place("Beech1", 4, 18);
            host.Place("Beech_Stub", 20, 4);
            // Read back from the config: 1 here.
            int quota = WorkerConfig.TreesPerRound.Value;
            host.Run(1);
            WoodcutterWorker worker = Worker<WoodcutterWorker>();

            RunRound(host, worker, 60);
            // After one round 2 − 1 = 1 tree is left, and there are 1 + 1 = 2 stumps: the placed
            // Beech_Stub plus the new one, since StumpsPerRound 0 clears none.
            Assert.Equal(2 - quota, Trees());
            Assert.Equal(1 + quota, Stumps());

            // With the quota met a round follows soon, long before the task interval.
            RunRound(host, worker, 60);
            Assert.Equal(0, Trees());
            Assert.Equal(3, Stumps());
            Dictionary<string, int> perTree = Yield(ZNetScene.instance.GetPrefab("Beech1"), stump: false);
            // The chest holds twice one tree's yield without stump drops, because no stump was
            // cleared.
            Assert.Equal(perTree.OrderBy(e => e.Key).Select(e => (e.Key, e.Value * 2)), Contents(chest).OrderBy(e => e.Key).Select(e => (e.Key, e.Value)));
        }

        [Fact]
        public void WoodGoesToTheChestHoldingItThenToAnEmptyOneBeforeOneHoldingOtherThings()
        {
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "600") });
            host.Place("DW_WoodcutterBed", 10, 10);
            // Nearest to the tree first: a chest of stone, an empty chest, a chest that holds wood.
            GameObject stone = host.Place("DW_OutputChest", 12, 14);
            GameObject empty = host.Place("DW_OutputChest", 16, 12);
            GameObject wood = host.Place("DW_OutputChest", 18, 4);
            host.Put("Stone", 5, 12, 14);
            host.Put("Wood", 5, 18, 4);
            host.Place("Beech1", 10, 20);
            Dictionary<string, int> yield = Yield(ZNetScene.instance.GetPrefab("Beech1"));
            string woodName = SharedName("Wood");

            host.Run(1);
            RunRound(host, Worker<WoodcutterWorker>(), 80);

            // The stone chest, nearest to the tree, gains nothing. Wood joins the chest already
            // holding wood, and every other item goes to the empty chest.
            Assert.Equal(new Dictionary<string, int> { [SharedName("Stone")] = 5 }, Contents(stone));
            Assert.Equal(new Dictionary<string, int> { [woodName] = 5 + yield[woodName] }, Contents(wood));
            Assert.Equal(yield.Where(e => e.Key != woodName).OrderBy(e => e.Key), Contents(empty).OrderBy(e => e.Key));
        }

        [Fact]
        public void AFullOutputChestEndsTheRoundAndNoMoreTreesOrStumpsAreCutUntilThereIsRoom()
        {
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "20"), ("Woodcutter", "TreesPerRound", "1") });
            host.Place("DW_WoodcutterBed", 10, 10);
            host.Place("DW_OutputChest", 13, 10);
            // Adds stone until Put returns 0, leaving no room in the chest.
            while (host.Put("Stone", 50, 13, 10) > 0) { }
            host.Place("Beech1", 10, 18);
            host.Place("Beech1", 18, 16);
            host.Run(1);
            WoodcutterWorker worker = Worker<WoodcutterWorker>();
            string wood = SharedName("Wood");

            RunRound(host, worker, 60);
            Assert.Equal(1, Trees());
            // The first round fells one tree, finds the chest full, and ends with the wood still
            // carried.
            Assert.Equal("$dw_reason_output_full", worker.GetStatus());
            int carried = worker.Logistics.Carried.CountItems(wood);
            Assert.True(carried > 0);

            // Still carrying the first tree's wood, the next round fells nothing and clears no stump.
            host.Place("Beech_Stub", 4, 14);
            RunRound(host, worker, 40);
            Assert.Equal(1, Trees());
            Assert.Equal(1, Stumps());
            Assert.Equal("$dw_reason_output_full", worker.GetStatus());
            // The carried wood is unchanged, so nothing new was cut or picked up.
            Assert.Equal(carried, worker.Logistics.Carried.CountItems(wood));
        }

        [Fact]
        public void ATreeItCannotReachIsLeftForAWhileAndRememberedAsUnreachableAfterASecondFailure()
        {
            Host host = Host.Start(new[] { ("Woodcutter", "TaskInterval", "20") });
            host.Place("DW_WoodcutterBed", 10, 10);
            GameObject chest = host.Place("DW_OutputChest", 13, 10);
            // The nearer tree stands in the middle of a pond: no dry ground within reach of it.
            ZoneSystem.instance.AddPond(new Vector3(-6f, 0f, 20f), 7f, 3f);
            Vector3 pondTree = host.Place("Beech1", -6, 20).transform.position;
            host.Place("Beech1", 32, -4);

            // After 12 s a round is under way, but the pond tree has failed at most once and is
            // not yet marked unreachable.
            host.Run(12);
            Assert.True(Worker<WoodcutterWorker>().IsWorking);
            Assert.False(UnreachableSpots.IsKnown(pondTree));

            host.Run(40);
            // After 40 s more the second failure has marked the pond tree as unreachable, and the
            // dry tree was felled instead.
            Assert.True(UnreachableSpots.IsKnown(pondTree));
            Assert.Equal(1, Trees());
            // The single remaining tree is the pond tree.
            Assert.True(Utils.DistanceXZ(UnityEngine.Object.FindObjectsOfType<TreeBase>().Single().transform.position, pondTree) < 0.1f);
            // The chest's wood equals one full Beech1 yield: the dry tree together with its stump.
            Assert.Equal(Yield(ZNetScene.instance.GetPrefab("Beech1"))[SharedName("Wood")], Contents(chest)[SharedName("Wood")]);
        }
    }
}
