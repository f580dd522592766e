/*
 * Runs HPPTestWorkerService in-process through WorkerServiceRunner on a task file that holds a
 * one-configuration plan and the Extras values the worker passes on. One test uses values with a
 * space, embedded quotes, a trailing backslash and a comma, and expects Passed with exit code 0.
 * The other test empties one value and expects Failed with a nonzero exit code and a fixed
 * message. StubsOnPath puts the stubs folder first on PATH so the worker's powershell call
 * resolves there, and the assembly attribute runs all tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Keysight.TestingLab.API;
using Keysight.TestingLab.Common.Contexts;
using Keysight.TestingLab.Common.Entities;
using Keysight.TestingLab.Common.Enums;
using Keysight.TestingLab.TestWorkerService.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Keysight.TestingLab.Tests
{
    public class TestWorkerServiceTests
    {
        static TestWorkerServiceTests() => StubsOnPath.Ensure();

        private static WSRunResult RunWorker(Dictionary<string, string> extras)
        {
            var plan = new TestPlan();
            plan.SelectedConfigurations.Add(new SelectedConfiguration { Configuration = new Configuration { Name = "OS", AvailableList = { "Linux" } } });
            // The single element keeps the default CurrentSelectedIndex 0, which selects "Linux".
            plan.SelectedConfigurationMatrixItems.Add(new SelectedConfigurationMatrixItem { IsSelected = true, SelectedConfigurationMatrixItemElements = { new SelectedConfigurationMatrixItemElement() } });
            var task = new AMRMStartWSContext { Extras = extras, Csc = new ClientSubmitContext { TestPlan = plan } };
            string taskFile = Path.GetTempFileName();
            File.WriteAllText(taskFile, JsonSerializer.Serialize(task));
            // Only the task file is passed, so the runner returns the result without writing a
            // result file.
            return WorkerServiceRunner.Run(typeof(HPPTestWorkerService), new[] { taskFile });
        }

        private static Dictionary<string, string> Extras(string yoctoVersion) => new Dictionary<string, string>
        {
            ["Dut Name"] = "dut 01",
            ["Target Test Version"] = "5.1.0.\"10\"",
            ["Image Type"] = @"C:\images\",
            ["Test Type"] = "Smoke,Regression",
            ["Machine Type"] = "M1",
            ["Yocto Version"] = yoctoVersion,
        };

        [Fact]
        public void ValuesWithSpacesQuotesAndTrailingBackslashesReachTheScriptAsSixArguments()
        {
            var result = RunWorker(Extras("Y1"));

            // The worker reports Passed, not Pass, which is the value the pipeline steps use.
            Assert.Equal(RunResultEnum.Passed, result.RunResult);
            Assert.Equal(0, result.ExitCode);
        }

        [Fact]
        public void AnEmptyValueIsReportedAsFailedWithTheScriptsExitCode()
        {
            var result = RunWorker(Extras(""));

            Assert.Equal(RunResultEnum.Failed, result.RunResult);
            Assert.NotEqual(0, result.ExitCode);
            Assert.Equal("Error in Powershell script.", result.Message);
        }
    }

    /// <summary>Puts stubs/ (with the powershell.exe stand-in) first on PATH, as the README's start command does.</summary>
    internal static class StubsOnPath
    {
        internal static readonly string Root = FindRoot();

        /// <summary>
        /// Walks up from the test binaries until a folder contains stubs/powershell.exe. TrimEnd is
        /// needed because GetDirectoryName("/r/a/") only strips the slash and returns "/r/a",
        /// whereas "/r/a" gives "/r". At the filesystem root, GetDirectoryName returns null and
        /// Path.Combine throws.
        /// </summary>
        private static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "powershell.exe")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        internal static void Ensure()
        {
            string stubs = Path.Combine(Root, "stubs");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Both test classes call this from their static constructors; the prefix check keeps a
            // second call from adding stubs again.
            if (!path.StartsWith(stubs + Path.PathSeparator))
                Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        }
    }
}
