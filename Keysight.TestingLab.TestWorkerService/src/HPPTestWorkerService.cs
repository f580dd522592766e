/*
 * Runs a test job by reading six settings from the start context, passing them quoted to a
 * PowerShell script and turning the script's exit code into a pass or fail result. Run first logs
 * the assigned configuration matrix row and reports zero progress, then blocks until the script
 * ends. QuoteArgument escapes each value so that it reaches the script as one argument. The file
 * helpers build the same tab-separated row as the logging helper but write it to a newly named
 * text file instead of the log.
 */
using Keysight.TestingLab.API;
using Keysight.TestingLab.Common.Contexts;
using Keysight.TestingLab.Common.Entities;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using log4net;

namespace Keysight.TestingLab.TestWorkerService.Example
{
    public class HPPTestWorkerService : AbstractTestingLabWorkerService
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override WSRunResult Run()
        {
            log.Info("In Run");
            log.Info("HPPBuildWorkerService.Run() Started");
            // This context supplies both the Extras settings and the test plan with the selected
            // matrix row index used below.
            var AmrmContext = base.TestingLabServiceContext.GetService<AMRMStartWSContext>();

            // The six values are passed to the script in this order, so the script's positional
            // parameters rely on it.
            var dutName = AmrmContext.Extras["Dut Name"];
            var testVersion = AmrmContext.Extras["Target Test Version"];
            var imageType = AmrmContext.Extras["Image Type"];
            var testType = AmrmContext.Extras["Test Type"];
            var machineType = AmrmContext.Extras["Machine Type"];
            var yoctoVersion = AmrmContext.Extras["Yocto Version"];


            log.Info("Configuration Item in Assigned Test Task: ");
            // Logs the assigned row in the tab-separated form built by
            // PrintTestPlanSelectedConfigurationMatrixItem.
            PrintTestPlanSelectedConfigurationMatrixItem(AmrmContext.Csc.TestPlan, AmrmContext.SelectedConfigurationMatrixIndex);
            base.UpdateProgress(0);
            log.Info("HPPTestWorkerService.Run() Started");

            // Log the local node manager port
            var configurationService = base.TestingLabServiceContext.GetService<ConfigurationContext>();
            // The configuration service may be absent, in which case the port is simply not
            // logged.
            if (configurationService != null)
                log.Info(configurationService.LocalNodeManagerPort);

            ProcessStartInfo ProcessInfo = new ProcessStartInfo();
            ProcessInfo.FileName = "powershell.exe";

            log.Info(machineType);
            log.Info(yoctoVersion);

            // Placeholder 0 is the script path and 1 to 6 are the quoted settings; an unrestricted
            // execution policy lets the script run whatever the machine's own policy is.
            ProcessInfo.Arguments = string.Format("-executionpolicy unrestricted -File \"{0}\" {1} {2} {3} {4} {5} {6}",
                                    "C:\\Platforms\\Trunk\\Tests\\Scripts\\\\HppLinuxTestingLab.ps1",
                                    QuoteArgument(dutName), QuoteArgument(testVersion), QuoteArgument(imageType),
                                    QuoteArgument(testType), QuoteArgument(machineType), QuoteArgument(yoctoVersion));

            log.Info(ProcessInfo.Arguments);

            // The worker blocks until PowerShell exits; there is no timeout. The process is
            // disposed when Run returns.
            using Process Proc = Process.Start(ProcessInfo);
            Proc.WaitForExit();

            WSRunResult TestResult = new WSRunResult();
            // Only exit code 0 counts as Passed; any other code is Failed, and the raw code is
            // kept in ExitCode either way.
            if (Proc.ExitCode == 0)
            {
                TestResult.RunResult = Common.Enums.RunResultEnum.Passed;
                TestResult.ExitCode = Proc.ExitCode;
                TestResult.Message = "Test Passed without any error in the test script.";

                return (TestResult);
            }
            else
            {
                TestResult.RunResult = Common.Enums.RunResultEnum.Failed;
                TestResult.ExitCode = Proc.ExitCode;
                TestResult.Message = "Error in Powershell script.";

                return (TestResult);
            }

        }

        /// <summary>
        /// Wraps a value in double quotes using Windows command-line escaping, so spaces or quotes
        /// inside it do not split it into several arguments.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // A null setting is sent as "" so that later arguments keep their positions.
            if (value == null)
                value = string.Empty;

            // Doubles any backslashes before a quote and escapes the quote, so a\"b becomes
            // a\\\"b.
            string escaped = System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Doubles trailing backslashes so that the closing quote added next is not escaped:
            // C:\dir\ becomes C:\dir\\.
            escaped = System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Picks a random name in the current directory and retries until no file has that name;
        /// another process could still create it before use.
        /// </summary>
        private string GetFileName()
        {
            while (true)
            {
                string fileName = Path.Combine(Directory.GetCurrentDirectory(), "ReceivedConfiguration" + Path.GetRandomFileName());
                fileName = Path.ChangeExtension(fileName, ".txt");

                if (!File.Exists(fileName))
                {
                    return fileName;
                }
            }
        }

        /// <summary>
        /// Writes one matrix row to fileName and returns false instead of throwing on any error.
        /// </summary>
        private bool SaveConfInfoToFile(TestPlan testPlan, int i, string fileName)
        {
            try
            {
                System.Text.StringBuilder sbInfo = new System.Text.StringBuilder();

                sbInfo.Append(i.ToString() + "\t");
                sbInfo.Append((testPlan.SelectedConfigurationMatrixItems[i].IsSelected ? "Selected" : "Unselected") + "\t");
                for (int j = 0; j < testPlan.SelectedConfigurationMatrixItems[i].SelectedConfigurationMatrixItemElements.Count; j++)
                {
                    // The index j selects both the row's element and the matching entry in
                    // SelectedConfigurations, so the two lists must line up; CurrentSelectedIndex
                    // picks the value from AvailableList.
                    sbInfo.Append(testPlan.SelectedConfigurations[j].Configuration.AvailableList[testPlan.SelectedConfigurationMatrixItems[i].SelectedConfigurationMatrixItemElements[j].CurrentSelectedIndex] + "\t");
                }

                // CreateNew throws if the file already exists; the catch block then logs the error
                // and returns false.
                using (FileStream fs = new FileStream(fileName, System.IO.FileMode.CreateNew))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        sw.WriteLine("FileName: " + fileName);
                        sw.WriteLine("");
                        sw.WriteLine("Received Configuraion Item");
                        sw.WriteLine(sbInfo.ToString());
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                log.Info(ex.Message);
                log.Info(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Builds the same row as SaveConfInfoToFile: index, Selected or Unselected, then each
        /// chosen value, all separated by tabs.
        /// </summary>
        private void PrintTestPlanSelectedConfigurationMatrixItem(TestPlan testPlan, int i)
        {
            System.Text.StringBuilder sbInfo = new System.Text.StringBuilder();

            sbInfo.Append(i.ToString() + "\t");
            sbInfo.Append((testPlan.SelectedConfigurationMatrixItems[i].IsSelected ? "Selected" : "Unselected") + "\t");
            for (int j = 0; j < testPlan.SelectedConfigurationMatrixItems[i].SelectedConfigurationMatrixItemElements.Count; j++)
            {
                sbInfo.Append(testPlan.SelectedConfigurations[j].Configuration.AvailableList[testPlan.SelectedConfigurationMatrixItems[i].SelectedConfigurationMatrixItemElements[j].CurrentSelectedIndex] + "\t");
            }

            log.Info(sbInfo.ToString());
        }
    }
}
