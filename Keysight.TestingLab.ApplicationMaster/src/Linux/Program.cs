/*
 * Runs a test application master whose pipeline processes one configuration matrix item per
 * context, and Main hands the master's type and the arguments to ApplicationMasterRunner. The
 * pipeline first checks that the item is selected and reads its configuration values into a
 * TestConfigurations object, which it stores in context.extras. Next it resolves a target build
 * version from the build results share and skips the item if the nightly CSV log already lists
 * that version and image as completed or in progress. Otherwise it filters resources by metadata,
 * checks one device out, starts the "Test Worker" service on it and checks the device back in.
 * Steps after the second cast the stored extras entry, so they rely on that step having run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Keysight.TestingLab.API;
using Keysight.TestingLab.API.Pipeline;
using Keysight.TestingLab.API.Services;
using Keysight.TestingLab.Common.Contexts;
using Keysight.TestingLab.Common.Entities;
using Keysight.TestingLab.Common.Enums;
using Keysight.TestingLab.Common.Exceptions;
using Keysight.TestingLab.Common.ExtensionMethods;
using log4net;
using Keysight.TestingLab.TestConstants;

namespace Keysight.TestingLab.ApplicationMaster.Linux
{
    public class Program
    {
        static void Main(string[] args)
        {
            ApplicationMasterRunner.Run(typeof(HPPCCLTestApplicationMaster), args);
        }
    }

    public class HPPCCLTestApplicationMaster : AbstractTestingLabApplicationMaster
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds the start context for the worker service named exactly "Test Worker", to run in
        /// the device's parent, with the matrix item's position in the test plan and the given
        /// parameters as extras; if no service has that name, FirstOrDefault gives null and that
        /// null goes to UseWorkerService.
        /// </summary>
        private AMRMStartWSContext GenerateStartTestWS(SelectedConfigurationMatrixItem matrixItem, ClientSubmitContext csc, Resource dut, Dictionary<string, string> testParameters)
        {
            var testPlan = testingLabServiceContext.GetService<TestPlan>();
            var parent = dut.Parent;
            var workerService = csc.Application.WorkerServiceList.Where(ws => ws.Name == "Test Worker").FirstOrDefault();
            return AMRMStartWSContext.GetBuilder().UseWorkerService(workerService).
                RunIn(parent).WithClientSubmitContext(csc).
                WithTestConfigurationIndex(testPlan.SelectedConfigurationMatrixItems.IndexOf(matrixItem)).
                OperateResource(dut).
                WithExtras(testParameters).
                Build();
        }

        /// <summary>
        /// Same as GenerateStartTestWS except that it selects the worker service named "Build
        /// Worker" and passes the given extras.
        /// </summary>
        private AMRMStartWSContext GenerateStartWS(SelectedConfigurationMatrixItem matrixItem, ClientSubmitContext csc, Resource dut, Dictionary<string, string> extras)
        {
            var testPlan = testingLabServiceContext.GetService<TestPlan>();
            var parent = dut.Parent;
            var workerService = csc.Application.WorkerServiceList.Where(ws => ws.Name == "Build Worker").FirstOrDefault();
            return AMRMStartWSContext.GetBuilder().UseWorkerService(workerService).
                RunIn(parent).WithClientSubmitContext(csc).
                WithTestConfigurationIndex(testPlan.SelectedConfigurationMatrixItems.IndexOf(matrixItem)).
                OperateResource(dut).
                WithExtras(extras).
                Build();
        }


        /// <summary>
        /// Chains five steps in order onto a pipeline bound to the shared service context, then
        /// completes it; each step returns a RunResultEnum for the current matrix item.
        /// </summary>
        public override ITestingLabPipeline DefinePipeline()
        {
            log.Info($"define pipeline");

            var pipeline = new TestingLabPipeline(base.testingLabServiceContext)
            .AppendStep("Execute Selected Test Matrix.",
            context =>
            {
                var testPlan = testingLabServiceContext.GetService<TestPlan>();

                // Items that are not marked selected return Skip instead of Pass.
                if (context.SelectedConfigurationMatrixItem.IsSelected)
                {
                    log.Info($"Execute configuration matrix item {testPlan.SelectedConfigurationMatrixItems.IndexOf(context.SelectedConfigurationMatrixItem)}");

                    return RunResultEnum.Pass;
                }
                return RunResultEnum.Skip;
            })
            .AppendStep("Retrieve Test Configurations",
            context =>
            {
                log.Info($"Retrieving Test Configurations..");

                TestConfigurations testConf = new TestConfigurations();
                // Suite names are joined with commas, so suites "A" and "B" give a TestType of
                // "A,B".
                string[] testType = context.TestSuites.Select(ts => ts.Name).ToArray();

                // Each lookup matches the configuration name case-insensitively and returns an
                // empty string when no configuration has that name.
                testConf.OS = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "OS");
                testConf.DutType = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "Dut Type");
                testConf.HppVersion = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "Hpp Version");
                testConf.HppVersionInfo = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "Hpp Version Info");
                testConf.ImageType = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "Image Type");
                testConf.MachineType = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "Machine Type");
                testConf.YoctoVersion = ExtractConfigValueByMatrixItem(context.SelectedConfigurationMatrixItem, "Yocto Version");
                testConf.TestType = string.Join(",", testType);

                // The object is stored before the validity check, so it is in extras even when
                // this step aborts.
                context.extras["TestConfigurations"] = testConf;

                if (HasInvalidValue(testConf))
                {
                    return RunResultEnum.Abort;
                }
                return RunResultEnum.Pass;
            })
            .AppendStep("Retrieve HPP Build Version",
            context =>
            {
                log.Info($"Retrieving HPP Build Version..");

                var testConf = (TestConfigurations)context.extras["TestConfigurations"];
                // The HppVersion value is used here only through its first three characters, which
                // select the build folder.
                testConf.TargetTestVersion = GetTargetTestVersion(testConf.DutType, testConf.HppVersion, testConf.HppVersionInfo, testConf.MachineType, testConf.YoctoVersion);
                // An empty result means no build folder was found, it held no version folder, or
                // the Hpp Version Info value was not accepted.
                if (string.IsNullOrEmpty(testConf.TargetTestVersion))
                {
                    return RunResultEnum.Abort;
                }


                return RunResultEnum.Pass;
            })
             .AppendStep("Check if Image Tested",
            context =>
            {
                log.Info($"Checking if Image has been Tested...");

                var testConf = (TestConfigurations)context.extras["TestConfigurations"];
                // A true result means the log already records this version and image as completed
                // or in progress, so the item is skipped.
                var exists = IsImageTested(
                    testConf.DutType,
                    testConf.HppVersion,
                    testConf.TargetTestVersion,
                    testConf.ImageType,
                    testConf.MachineType,
                    testConf.YoctoVersion);

                if (exists)
                {
                    return RunResultEnum.Skip;
                }

                return RunResultEnum.Pass;
            })
            .AppendStep("Run Test",
            async context =>
            {

                // Each dictionary holds one metadata key and value, and the calls below are
                // chained so each filter runs on the previous call's result.
                Dictionary<string, string> OSFilter = new Dictionary<string, string>();
                Dictionary<string, string> DutTypeFilter = new Dictionary<string, string>();
                Dictionary<string, string> TestingLabDutFilter = new Dictionary<string, string>();
                Dictionary<string, string> MachineFilter = new Dictionary<string, string>();

                var testConfig = (TestConfigurations)context.extras["TestConfigurations"];
                var resourceManagerService = testingLabServiceContext.GetService<ResourceManagerService>();

                var flatResources = resourceManagerService.GetResources();
                var csc = testingLabServiceContext.GetService<ClientSubmitContext>();

                // For example, DutType "X" and MachineType "Y" give filters Type=X, LinuxDUT=true,
                // TestingLab=true and MachineType=Y.
                DutTypeFilter.Add("Type", testConfig.DutType);
                OSFilter.Add("LinuxDUT", "true");
                TestingLabDutFilter.Add("TestingLab", "true");
                MachineFilter.Add("MachineType", testConfig.MachineType);

                var duts = flatResources.GetResourcesByMetadata(OSFilter).GetResourcesByMetadata(DutTypeFilter).GetResourcesByMetadata(TestingLabDutFilter).GetResourcesByMetadata(MachineFilter);

                // If no device matches every filter, the step throws a plain Exception instead of
                // returning a run result.
                if (duts != null && duts.Count > 0)
                {
                    log.Info($"CheckoutAsync Started");
                    log.Info($"Requesting Resources:");
                    // The whole candidate list goes to the checkout call, and the response names
                    // the acquired device by UUID; a failed checkout throws before the try block,
                    // so no check-in is attempted.
                    TestingLab.Common.Contexts.CheckoutResponse checkoutResponse = await resourceManagerService.CheckoutAnyAsync(duts);
                    log.Info($"CheckoutAsync Finished");
                    if (!checkoutResponse.Acquired)
                        throw new CheckoutResourceException("Failed to checkout resource");

                    // The device is looked up by UUID in the unfiltered list, and First throws if
                    // no resource has that UUID.
                    var assignedResource = flatResources.Where(r => r.Uuid == checkoutResponse.ResourceUuid).First();
                    log.Info("assignedResource:"+assignedResource.Name);

                    try
                    {
                        testConfig.DutName = assignedResource.Name;
                        // The keys repeat the configuration names read earlier and are all
                        // distinct, so none of these Add calls throws for a duplicate key.
                        var testParameters = new Dictionary<string, string>();
                        testParameters.Add("OS", testConfig.OS);
                        testParameters.Add("Dut Type", testConfig.DutType);
                        testParameters.Add("Dut Name", testConfig.DutName);
                        testParameters.Add("Target Test Version", testConfig.TargetTestVersion);
                        testParameters.Add("Hpp Version", testConfig.HppVersion);
                        testParameters.Add("Hpp Version Info", testConfig.HppVersionInfo);
                        testParameters.Add("Test Type", testConfig.TestType);
                        testParameters.Add("Image Type", testConfig.ImageType);
                        testParameters.Add("Machine Type", testConfig.MachineType);
                        testParameters.Add("Yocto Version", testConfig.YoctoVersion);

                        log.Info($"Test Configurations...");
                        log.Info($"OS: {testConfig.OS}");
                        log.Info($"DutType: {testConfig.DutType}");
                        log.Info($"DutName: {testConfig.DutName}");
                        log.Info($"HppVersion: {testConfig.HppVersion}");
                        log.Info($"HppVersionInfo: {testConfig.HppVersionInfo}");
                        log.Info($"TargetTestVersion: {testConfig.TargetTestVersion}");
                        log.Info($"ImageType: {testConfig.ImageType}");
                        log.Info($"TestType: {testConfig.TestType}");
                        log.Info($"MachineType: {testConfig.MachineType}");
                        log.Info($"YoctoVersion: {testConfig.YoctoVersion}");

                        // Blocks the current thread for one second before the worker is started,
                        // rather than awaiting a delay.
                        Thread.Sleep(1000);

                        var startTestWSContext = GenerateStartTestWS(context.SelectedConfigurationMatrixItem, csc, assignedResource, testParameters);
                        log.Info("StartWS Async");
                        var wsResponse = await resourceManagerService.StartWSAsync(startTestWSContext, context);
                        log.Info("StartWS Async Finished");
                        // The worker's message and exit code are saved to context.Message and
                        // logged.
                        var message = String.Format("Test Worker Service Run Result: {0}, Exit Code: {1}", wsResponse.RunResult.Message, wsResponse.RunResult.ExitCode);
                        context.Message = message;

                        log.Info($"{message}");
                    }
                    finally
                    {
                        // The device is released whether or not the worker call returned.
                        resourceManagerService.Checkin(assignedResource);
                    }
                }
                else
                    throw new Exception("no available resource");

                // Pass is returned whenever the worker call completes, whatever its exit code,
                // which appears only in the message.
                return RunResultEnum.Pass;
            })
            .Complete();
            return pipeline;
        }

        /// <summary>
        /// Writes one tab-separated row: the item index, Selected or Unselected, then for each
        /// element k the value at its selected index in configuration k's available list; an item
        /// at index 2 with values A and B prints "2\tSelected\tA\tB\t".
        /// </summary>
        private void PrintTestPlanSelectedConfigurationMatrixItem(TestPlan testPlan, int i)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(i.ToString() + "\t");
            sb.Append((testPlan.SelectedConfigurationMatrixItems[i].IsSelected ? "Selected" : "Unselected") + "\t");
            for (int k = 0; k < testPlan.SelectedConfigurationMatrixItems[i].SelectedConfigurationMatrixItemElements.Count; k++)
            {
                sb.Append(testPlan.SelectedConfigurations[k].Configuration.AvailableList[testPlan.SelectedConfigurationMatrixItems[i].SelectedConfigurationMatrixItemElements[k].CurrentSelectedIndex] + "\t");
            }
            Console.WriteLine(sb.ToString());
        }


        /// <summary>
        /// Builds a folder name from the first three characters of hppVersion, the machine type and
        /// the Yocto version, so "5.0.1", "m1" and "y2" give "5.0-m1-y2" under the DUT type's
        /// folder; Substring throws if hppVersion has fewer than three characters.
        /// </summary>
        private string GetTargetTestVersion(string dutType, string hppVersion, string hppVersionInfo, string hppMachineType, string hppYoctoVersion)
        {
            var hppMajorVersion = hppVersion.Substring(0, 3);
            var BuildType = hppMajorVersion + "-" + hppMachineType + "-" + hppYoctoVersion;
            var BuildResultsPath = @"P:\Repositories\Platforms_BuildResults\" + dutType + @"\" + BuildType;
            var latestVersionFile = BuildResultsPath + @"\latest.txt";
            string TargetTestVersion = string.Empty;

            if (Directory.Exists(BuildResultsPath))
            {
                // Only folder names are kept, and any name containing "buildfunction"
                // (case-sensitive) is left out of the candidates.
                var testVersionDirs = Directory.GetDirectories(BuildResultsPath).Select((string d) => new DirectoryInfo(d).Name).Where(d => !d.Contains("buildfunction")).ToArray();
                if (testVersionDirs != null)
                {
                    // The choice is matched after lowering case, so "Latest" and "LATEST" both
                    // select this branch.
                    if (hppVersionInfo.ToLower() == "latest")
                    {
                        if (File.Exists(latestVersionFile))
                        {
                            // The first line of latest.txt is taken as the version as it stands,
                            // and First throws if the file is empty.
                            TargetTestVersion = File.ReadLines(latestVersionFile).First();
                        }
                        else
                        {
                            // Numbers in the folder names compare by value (each is padded with
                            // zeros), so "10" comes before "9" in descending order. With no folders,
                            // the result is null and the step aborts.
                            TargetTestVersion = testVersionDirs.OrderByDescending(hppVer => System.Text.RegularExpressions.Regex.Replace(hppVer, @"\d+", m => m.Value.PadLeft(20, '0'))).FirstOrDefault();
                        }
                    }
                    else if (hppVersionInfo.ToLower() == "random")
                    {
                        // A new Random is created on each call.
                        Random rnd = new Random();
                        // The upper bound of Random.Next is exclusive, so any folder can be
                        // chosen. With no folders, Next returns 0, the result is null and the step
                        // aborts.
                        TargetTestVersion = testVersionDirs.ElementAtOrDefault(rnd.Next(0, testVersionDirs.Length));
                    }
                    else
                    {
                        // Any other value is used as the version itself only when it is longer
                        // than ten characters, and it is not checked against the folders; a short
                        // value such as "1.2" leaves the result empty.
                        if (hppVersionInfo.Length > 10)
                        {
                            TargetTestVersion = hppVersionInfo;
                        }
                    }
                }
            }
            else
            {
                // A missing folder only writes a console message, and the method returns an empty
                // string.
                Console.WriteLine("{0} does not exist", BuildResultsPath);
            }

            return TargetTestVersion;
        }

        /// <summary>
        /// Scans every configuration, and on a name match uses element i of the matrix item as the
        /// index into configuration i's available list, so the elements must follow the same order
        /// as the configurations; the loop does not stop, so a later match overwrites an earlier
        /// one.
        /// </summary>
        private string ExtractConfigValueByMatrixItem(SelectedConfigurationMatrixItem matrixItem, string configName)
        {
            string value = string.Empty;

            var testPlan = testingLabServiceContext.GetService<TestPlan>();
            for (int i = 0; i < testPlan.SelectedConfigurations.Count; i++)
            {
                if (testPlan.SelectedConfigurations[i].Configuration.Name.ToLower() == configName.ToLower())
                {
                    value = testPlan.SelectedConfigurations[i].Configuration.AvailableList[matrixItem.SelectedConfigurationMatrixItemElements[i].CurrentSelectedIndex];
                }
            }

            // The message is also written when a configuration matched but its selected value is
            // itself empty.
            if (value == string.Empty)
            {
                Console.WriteLine("Matrix Item {0}: {1} could not be found in the Test Configuration.",
                    testPlan.SelectedConfigurationMatrixItems.IndexOf(matrixItem),
                    configName);
            }
            return value;
        }

        /// <summary>
        /// A property holding null fails the `is string` test and is dropped before IsNullOrEmpty,
        /// so only empty strings, such as a missing configuration value, count as invalid; only
        /// public properties are checked.
        /// </summary>
        private bool HasInvalidValue(TestConfigurations testInfo)
        {
            return testInfo.GetType()
                .GetProperties()
                .Where(pi => pi.GetValue(testInfo) is string)
                .Select(pi => (string)pi.GetValue(testInfo))
                .Any(value => string.IsNullOrEmpty(value));
        }

        /// <summary>
        /// Reads the DUT type's nightly log line by line and splits each line on commas; only the
        /// version, image and status columns decide the result, compared after trimming and
        /// lowering case. For example, "v1,5.0,m1,y2,Full,InProgress" with target "V1" and image
        /// "full" returns true.
        /// </summary>
        private bool IsImageTested(string dutType, string hppMajorVersion, string TargetTestVersion, string imageType, string MachineType, string YoctoVersion)
        {
            var dir = @"P:\Repositories\Platforms_BuildResults\" + dutType;
            var file = dir + @"\5.0-NightlyTestLog.csv";
            if (File.Exists(file))
            {
                string line;
                using StreamReader reader = new StreamReader(file);
                // The using declaration disposes the reader when the method leaves this scope,
                // including on an early return.
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank lines are skipped, but a line with fewer than six fields throws when
                    // the fields are indexed.
                    if (line.Trim() != string.Empty)
                    {
                        var data = line.Split(',');
                        var testVersion = data[0];
                        var hppVersion = data[1];
                        var machineType = data[2];
                        var yoctoVersion = data[3];
                        var imageData = data[4];
                        var status = data[5];
                        if (TargetTestVersion.Trim().ToLower() == testVersion.Trim().ToLower())
                        {
                            if (imageType.Trim().ToLower() == imageData.Trim().ToLower())
                            {
                                if (status.Trim().ToLower() == "completed")
                                {
                                    return true;
                                }
                                else if (status.Trim().ToLower() == "inprogress")
                                {
                                    return true;
                                }

                            }
                        }

                    }
                }
            }
            else
            {
                // A missing log file writes a message and returns false, so the item is treated as
                // untested and the step passes.
                Console.WriteLine("{0} does not exist.", file);
            }

            return false;
        }
    }
}
