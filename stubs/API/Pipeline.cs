// Stand-in for the lab framework's pipeline: named steps run in order on one configuration matrix
// item. The real framework is a server that commands other machines.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Keysight.TestingLab.Common.Entities;
using Keysight.TestingLab.Common.Enums;

namespace Keysight.TestingLab.API.Pipeline
{
    public interface ITestingLabPipeline
    {
        /// <summary>Runs the steps on one matrix item and records in the context where and how it ended.</summary>
        void Run(TestingLabPipelineContext context);
    }

    /// <summary>What the steps of one matrix item share, and the item's outcome.</summary>
    public class TestingLabPipelineContext
    {
        public SelectedConfigurationMatrixItem SelectedConfigurationMatrixItem { get; set; }
        public List<TestSuite> TestSuites { get; set; }
        public Dictionary<string, object> extras { get; } = new Dictionary<string, object>();
        public string Message { get; set; }
        public RunResultEnum Result { get; set; }
        public string Step { get; set; }
    }

    public class TestingLabPipeline : ITestingLabPipeline
    {
        private readonly List<(string Name, Func<TestingLabPipelineContext, Task<RunResultEnum>> Run)> steps = new List<(string, Func<TestingLabPipelineContext, Task<RunResultEnum>>)>();

        public TestingLabPipeline(TestingLabServiceContext serviceContext) { }

        public TestingLabPipeline AppendStep(string name, Func<TestingLabPipelineContext, RunResultEnum> step) =>
            AppendStep(name, context => Task.FromResult(step(context)));

        public TestingLabPipeline AppendStep(string name, Func<TestingLabPipelineContext, Task<RunResultEnum>> step)
        {
            steps.Add((name, step));
            return this;
        }

        public ITestingLabPipeline Complete() => this;

        /// <summary>
        /// Pass goes on to the next step; any other result ends the item with it. An exception ends
        /// the item as Failed, with the exception's message.
        /// </summary>
        public void Run(TestingLabPipelineContext context)
        {
            foreach (var step in steps)
            {
                context.Step = step.Name;
                try
                {
                    context.Result = Task.Run(() => step.Run(context)).GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    context.Result = RunResultEnum.Failed;
                    context.Message = ex.Message;
                }
                if (context.Result != RunResultEnum.Pass)
                    return;
            }
        }
    }
}
