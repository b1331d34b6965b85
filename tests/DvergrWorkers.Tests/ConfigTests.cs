/*
 * Checks that WorkerConfig.Bind reads an existing config file, clamps values that fall outside
 * their declared ranges, keeps unset keys at their defaults, and writes every role's section back
 * to the file. Test parallelization is turned off for the whole assembly because the tests share
 * static state, such as the WorkerConfig entries and MessageHud.s_output.
 */
using System.IO;
using BepInEx.Configuration;
using DvergrWorkers;
using DvergrWorkers.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DvergrWorkers.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void BindReadsTheFileClampsToRangesAndWritesEveryRoleSection()
        {
            string path = Path.Combine(Path.GetTempPath(), "dw-config-" + Path.GetRandomFileName() + ".cfg");
            // JobRadius 5000 is meant to lie above its range so that it gets clamped, while
            // Woodcutter's 45 is an in-range value that must be kept.
            File.WriteAllText(path, "[Workers]\nJobRadius = 5000\n\n[Woodcutter]\nTaskInterval = 45\n");
            try
            {
                WorkerConfig.Bind(new ConfigFile(path, true));

                var range = (AcceptableValueRange<float>)WorkerConfig.JobRadius.Description.AcceptableValues;
                Assert.Equal(range.MaxValue, WorkerConfig.JobRadius.Value);
                Assert.Equal(45f, WorkerRoles.Woodcutter.Interval.Value);
                // Blacksmith is absent from the file, so it must keep its role's DefaultInterval.
                Assert.Equal(WorkerRoles.Blacksmith.DefaultInterval, WorkerRoles.Blacksmith.Interval.Value);

                string written = File.ReadAllText(path);
                foreach (WorkerRole role in WorkerRoles.All)
                {
                    Assert.Contains("[" + role.Name + "]", written);
                }
                Assert.Contains("JobRadius = " + range.MaxValue, written);
            }
            finally
            {
                // A random temp name plus this delete keep runs from seeing each other's files.
                File.Delete(path);
            }
        }
    }
}
