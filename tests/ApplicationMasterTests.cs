/*
 * Each test builds a submission with one matrix item per Hpp Version Info value, writes it as
 * submission.json and hands it to ApplicationMasterRunner with HPPCCLTestApplicationMaster. The
 * tests then check each returned context's Result, Step and Message, and sometimes the
 * TestConfigurations that the master left in extras. Build folders, latest.txt and the nightly log
 * are made on disk before the run, because the master is expected to read them. The working
 * directory changes for the whole process, so these tests depend on parallelization being disabled
 * in TestWorkerServiceTests.cs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Keysight.TestingLab.API;
using Keysight.TestingLab.API.Pipeline;
using Keysight.TestingLab.ApplicationMaster.Linux;
using Keysight.TestingLab.Common.Entities;
using Keysight.TestingLab.Common.Enums;
using Keysight.TestingLab.TestConstants;
using Xunit;

namespace Keysight.TestingLab.Tests
{
    /// <summary>Each test runs in a new working directory, where the build-results share's stand-in is made.</summary>
    public class ApplicationMasterTests
    {
        /// <summary>
        /// Builds ends in the plan's Machine Type M1 and Yocto Version Y1; MakeBuilds creates the
        /// version folders inside it.
        /// </summary>
        private const string Share = @"P:\Repositories\Platforms_BuildResults\HPP-A";
        private const string Builds = Share + @"\5.1-M1-Y1";
        /// <summary>
        /// This is the message the tests expect when the master finds no DUT it can check out,
        /// including when the resource list is empty.
        /// </summary>
        private const string NoResource = "no available resource";

        /// <summary>
        /// Runs once before the first test of this class. Child processes inherit PATH, so a worker
        /// service that the master starts will find the stubs folder first.
        /// </summary>
        static ApplicationMasterTests() => StubsOnPath.Ensure();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test starts in its own empty
        /// directory, and relative paths such as submission.json land there.
        /// </summary>
        public ApplicationMasterTests()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
        }

        /// <summary>
        /// CreateDirectory also creates any missing parent folders, and it does nothing for a
        /// folder that already exists.
        /// </summary>
        private static void MakeBuilds(params string[] versions)
        {
            foreach (string version in versions)
                Directory.CreateDirectory(Path.Combine(Builds, version));
        }

        /// <summary>
        /// With the default arguments a DUT passes all four metadata filters (Type, LinuxDUT,
        /// TestingLab, MachineType); each named argument breaks exactly one.
        /// </summary>
        private static Resource Dut(string uuid, string type = "HPP-A", string linuxDut = "true", string testingLab = "true", string machineType = "M1") => new Resource
        {
            Uuid = uuid,
            Name = "dut-" + uuid,
            Parent = new Resource { Uuid = "node-1", Name = "node-1" },
            Metadata = { ["Type"] = type, ["LinuxDUT"] = linuxDut, ["TestingLab"] = testingLab, ["MachineType"] = machineType },
        };

        /// <summary>Runs the master on a plan with one matrix item for each Hpp Version Info value.</summary>
        private static List<TestingLabPipelineContext> RunMaster(string[] versionInfos, List<Resource> resources, bool selected = true, string missingConfiguration = null, string workerProgram = "Keysight.TestingLab.TestWorkerService.dll")
        {
            // Each key's position matters: the plan's SelectedConfigurations and each item's
            // elements are both built by enumerating this dictionary, so element n indexes into
            // configuration n.
            var configurations = new Dictionary<string, string[]>
            {
                ["OS"] = new[] { "Linux" },
                ["Dut Type"] = new[] { "HPP-A" },
                ["Hpp Version"] = new[] { "5.1.7" },
                ["Hpp Version Info"] = versionInfos,
                ["Image Type"] = new[] { "full image" },
                ["Machine Type"] = new[] { "M1" },
                ["Yocto Version"] = new[] { "Y1" },
            };
            // Dictionary.Remove throws on a null key, so "no missing configuration" becomes
            // removing an empty key, which is absent and simply returns false.
            configurations.Remove(missingConfiguration ?? "");

            var plan = new TestPlan();
            foreach (var configuration in configurations)
                plan.SelectedConfigurations.Add(new SelectedConfiguration { Configuration = new Configuration { Name = configuration.Key, AvailableList = configuration.Value.ToList() } });
            // Item i selects index i of Hpp Version Info and index 0 of every other single-valued
            // configuration. For example, with {"latest", "random"}, item 1 selects "random".
            for (int i = 0; i < versionInfos.Length; i++)
                plan.SelectedConfigurationMatrixItems.Add(new SelectedConfigurationMatrixItem
                {
                    IsSelected = selected,
                    SelectedConfigurationMatrixItemElements = configurations.Keys.Select(name => new SelectedConfigurationMatrixItemElement { CurrentSelectedIndex = name == "Hpp Version Info" ? i : 0 }).ToList(),
                });

            // The anonymous object's property names match the runner's Submission type (TestPlan,
            // TestSuites, Application, Resources), so the JSON deserializes into it.
            var submission = new
            {
                TestPlan = plan,
                TestSuites = new[] { new TestSuite { Name = "Smoke" }, new TestSuite { Name = "Regression" } },
                Application = new Application { WorkerServiceList = { new WorkerService { Name = "Test Worker", Program = Path.Combine(AppContext.BaseDirectory, workerProgram) } } },
                Resources = resources,
            };
            File.WriteAllText("submission.json", JsonSerializer.Serialize(submission));
            return ApplicationMasterRunner.Run(typeof(HPPCCLTestApplicationMaster), new[] { "submission.json" });
        }

        /// <summary>
        /// The Dictionary indexer throws KeyNotFoundException if the run never stored
        /// TestConfigurations in extras.
        /// </summary>
        private static string TargetTestVersion(TestingLabPipelineContext outcome) =>
            ((TestConfigurations)outcome.extras["TestConfigurations"]).TargetTestVersion;

        [Fact]
        public void ASelectedItemRunsTheTestWorkerOnAMatchingDutAndFreesItAfterwards()
        {
            MakeBuilds("5.1.0.10");

            // Both items need the one DUT, so the second passes only if the first checked it in.
            var outcomes = RunMaster(new[] { "latest", "latest" }, new List<Resource> { Dut("1") });

            // Both items must pass. The second can get the only DUT only if the first item checked
            // it back in.
            foreach (var outcome in outcomes)
            {
                Assert.Equal(RunResultEnum.Pass, outcome.Result);
                Assert.Equal("Test Worker Service Run Result: Test Passed without any error in the test script., Exit Code: 0", outcome.Message);
            }

            // A worker that cannot be started fails the first item, and the DUT is freed for the second.
            var failures = RunMaster(new[] { "latest", "latest" }, new List<Resource> { Dut("1") }, workerProgram: "missing.dll");
            Assert.All(failures, outcome => Assert.StartsWith("Could not find file", outcome.Message));
        }

        [Fact]
        public void UnselectedItemsAreSkippedAndAMissingConfigurationAborts()
        {
            MakeBuilds("5.1.0.10");

            // An empty resource list is enough here, because both cases are expected to end before
            // the Run Test step.
            var unselected = RunMaster(new[] { "latest" }, new List<Resource>(), selected: false).Single();
            Assert.Equal((RunResultEnum.Skip, "Execute Selected Test Matrix."), (unselected.Result, unselected.Step));

            var missing = RunMaster(new[] { "latest" }, new List<Resource>(), missingConfiguration: "Yocto Version").Single();
            Assert.Equal((RunResultEnum.Abort, "Retrieve Test Configurations"), (missing.Result, missing.Step));
        }

        [Fact]
        public void TheBuildVersionIsLatestTxtTheHighestOrARandomFolderOrAnExplicitVersion()
        {
            // No build folder exists yet, so even "latest" cannot be resolved.
            var noBuildFolder = RunMaster(new[] { "latest" }, new List<Resource>()).Single();
            Assert.Equal((RunResultEnum.Abort, "Retrieve HPP Build Version"), (noBuildFolder.Result, noBuildFolder.Step));

            MakeBuilds("5.1.0.9", "5.1.0.10", "5.1.0.11-buildfunction");
            var outcomes = RunMaster(new[] { "latest", "random", "5.1.0.123456", "5.1.0.1" }, new List<Resource>());

            Assert.Equal("5.1.0.10", TargetTestVersion(outcomes[0]));
            Assert.Contains(TargetTestVersion(outcomes[1]), new[] { "5.1.0.9", "5.1.0.10" });
            Assert.Equal("5.1.0.123456", TargetTestVersion(outcomes[2]));
            Assert.All(outcomes.Take(3), outcome => Assert.Equal(NoResource, outcome.Message));
            Assert.Equal((RunResultEnum.Abort, "Retrieve HPP Build Version"), (outcomes[3].Result, outcomes[3].Step));

            File.WriteAllLines(Builds + @"\latest.txt", new[] { "5.1.0.7", "5.1.0.8" });
            Assert.Equal("5.1.0.7", TargetTestVersion(RunMaster(new[] { "latest" }, new List<Resource>()).Single()));
        }

        [Fact]
        public void AnImageThatTheNightlyLogShowsCompletedOrInProgressIsSkipped()
        {
            MakeBuilds("5.1.0.10");
            // The rows cover four cases: Completed with spaces and different case around the image
            // type (skipped), a blank line, inprogress (skipped), failed (still run), and
            // completed for a different image type, minimal (still run).
            File.WriteAllLines(Share + @"\5.0-NightlyTestLog.csv", new[]
            {
                "5.1.0.100001,5.1.7,M1,Y1, Full Image ,Completed",
                "",
                "5.1.0.100002,5.1.7,M1,Y1,full image,inprogress",
                "5.1.0.100003,5.1.7,M1,Y1,full image,failed",
                "5.1.0.100004,5.1.7,M1,Y1,minimal,completed",
            });

            var outcomes = RunMaster(new[] { "5.1.0.100001", "5.1.0.100002", "5.1.0.100003", "5.1.0.100004" }, new List<Resource>());

            // Items 3 and 4 get past the log check and then fail only for lack of a resource.
            Assert.Equal(new[] { RunResultEnum.Skip, RunResultEnum.Skip, RunResultEnum.Failed, RunResultEnum.Failed }, outcomes.Select(o => o.Result));
            Assert.Equal("Check if Image Tested", outcomes[0].Step);
            Assert.Equal(NoResource, outcomes[2].Message);
        }

        [Fact]
        public void AnItemFailsWhenNoResourceMatchesAllFourMetadataFilters()
        {
            MakeBuilds("5.1.0.10");
            // Each DUT misses exactly one filter, so any filter that the master left out would let
            // that DUT be checked out.
            var nearMisses = new List<Resource> { Dut("1", type: "HPP-B"), Dut("2", linuxDut: "false"), Dut("3", testingLab: "false"), Dut("4", machineType: "M2") };

            var outcome = RunMaster(new[] { "latest" }, nearMisses).Single();

            Assert.Equal((RunResultEnum.Failed, "Run Test", NoResource), (outcome.Result, outcome.Step, outcome.Message));
        }
    }
}
