// Stand-in for the lab framework's host side: the runners that start a worker service on a task and
// an application master on a submission, and their base classes. The real framework is a server
// that commands other machines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Keysight.TestingLab.API.Pipeline;
using Keysight.TestingLab.API.Services;
using Keysight.TestingLab.Common.Contexts;
using Keysight.TestingLab.Common.Entities;
using log4net;
using log4net.Config;

namespace Keysight.TestingLab.API
{
    /// <summary>The services that the host registered, by type.</summary>
    public class TestingLabServiceContext
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service) => services[typeof(T)] = service;

        public T GetService<T>() => services.TryGetValue(typeof(T), out var service) ? (T)service : default;
    }

    public abstract class AbstractTestingLabWorkerService
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(AbstractTestingLabWorkerService));

        protected internal TestingLabServiceContext TestingLabServiceContext { get; internal set; }

        public abstract WSRunResult Run();

        protected void UpdateProgress(int progress) => log.Info($"Progress: {progress}%");
    }

    public static class WorkerServiceRunner
    {
        /// <summary>
        /// Runs the worker on the task in the JSON file args[0], prints its result and, where
        /// args[1] names a file, writes the result there as JSON for the application master's host.
        /// </summary>
        public static WSRunResult Run(Type workerServiceType, string[] args)
        {
            ConfigureLogging(workerServiceType.Assembly);
            var task = JsonSerializer.Deserialize<AMRMStartWSContext>(File.ReadAllText(args[0]));

            var worker = (AbstractTestingLabWorkerService)Activator.CreateInstance(workerServiceType);
            worker.TestingLabServiceContext = new TestingLabServiceContext();
            worker.TestingLabServiceContext.Register(task);
            WSRunResult result = worker.Run();

            Console.WriteLine($"Run Result: {result.RunResult}, Exit Code: {result.ExitCode}, Message: {result.Message}");
            if (args.Length > 1)
                File.WriteAllText(args[1], JsonSerializer.Serialize(result));
            return result;
        }

        internal static void ConfigureLogging(Assembly assembly)
        {
            var repository = LogManager.GetRepository(assembly);
            if (!repository.Configured)
                BasicConfigurator.Configure(repository);
        }
    }

    public abstract class AbstractTestingLabApplicationMaster
    {
        protected internal TestingLabServiceContext testingLabServiceContext;

        public abstract ITestingLabPipeline DefinePipeline();
    }

    public static class ApplicationMasterRunner
    {
        /// <summary>A client's submission together with the lab's resources.</summary>
        private class Submission : ClientSubmitContext
        {
            public List<Resource> Resources { get; set; } = new List<Resource>();
        }

        /// <summary>
        /// Runs the master's pipeline once for each matrix item of the test plan in the submission
        /// file args[0], prints each item's outcome, and returns the items' contexts, which hold them.
        /// </summary>
        public static List<TestingLabPipelineContext> Run(Type applicationMasterType, string[] args)
        {
            WorkerServiceRunner.ConfigureLogging(applicationMasterType.Assembly);
            var submission = JsonSerializer.Deserialize<Submission>(File.ReadAllText(args[0]));

            var master = (AbstractTestingLabApplicationMaster)Activator.CreateInstance(applicationMasterType);
            master.testingLabServiceContext = new TestingLabServiceContext();
            master.testingLabServiceContext.Register(submission.TestPlan);
            master.testingLabServiceContext.Register<ClientSubmitContext>(submission);
            master.testingLabServiceContext.Register(new ResourceManagerService(submission.Resources));
            var pipeline = master.DefinePipeline();

            var outcomes = new List<TestingLabPipelineContext>();
            foreach (var item in submission.TestPlan.SelectedConfigurationMatrixItems)
            {
                var context = new TestingLabPipelineContext { SelectedConfigurationMatrixItem = item, TestSuites = submission.TestSuites };
                pipeline.Run(context);
                Console.WriteLine($"Matrix item {outcomes.Count}: {context.Result} at step \"{context.Step}\": {context.Message}");
                outcomes.Add(context);
            }
            return outcomes;
        }
    }
}
