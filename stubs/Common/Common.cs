// Stand-in for the lab framework's contexts, entities and enums: plain data with only the members
// that the two programs use. The real framework is a server that commands other machines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Keysight.TestingLab.Common.Entities;

namespace Keysight.TestingLab.Common.Enums
{
    [JsonConverter(typeof(JsonStringEnumConverter<RunResultEnum>))]
    public enum RunResultEnum { Pass, Skip, Abort, Passed, Failed }
}

namespace Keysight.TestingLab.Common.Contexts
{
    /// <summary>The task that the host hands to a worker service.</summary>
    public class AMRMStartWSContext
    {
        public Dictionary<string, string> Extras { get; set; } = new Dictionary<string, string>();
        public ClientSubmitContext Csc { get; set; }
        public int SelectedConfigurationMatrixIndex { get; set; }
        public WorkerService WorkerService { get; set; }
        public Resource Node { get; set; }
        public Resource Resource { get; set; }

        public static Builder GetBuilder() => new Builder();

        public class Builder
        {
            private readonly AMRMStartWSContext context = new AMRMStartWSContext();

            public Builder UseWorkerService(WorkerService workerService) { context.WorkerService = workerService; return this; }
            public Builder RunIn(Resource node) { context.Node = node; return this; }
            public Builder WithClientSubmitContext(ClientSubmitContext csc) { context.Csc = csc; return this; }
            public Builder WithTestConfigurationIndex(int index) { context.SelectedConfigurationMatrixIndex = index; return this; }
            public Builder OperateResource(Resource resource) { context.Resource = resource; return this; }
            public Builder WithExtras(Dictionary<string, string> extras) { context.Extras = extras; return this; }
            public AMRMStartWSContext Build() => context;
        }
    }

    public class ClientSubmitContext
    {
        public TestPlan TestPlan { get; set; }
        public List<TestSuite> TestSuites { get; set; } = new List<TestSuite>();
        public Application Application { get; set; }
    }

    public class CheckoutResponse
    {
        public bool Acquired { get; set; }
        public string ResourceUuid { get; set; }
    }

    public class ConfigurationContext
    {
        public int LocalNodeManagerPort { get; set; }
    }
}

namespace Keysight.TestingLab.Common.Entities
{
    public class TestPlan
    {
        public List<SelectedConfiguration> SelectedConfigurations { get; set; } = new List<SelectedConfiguration>();
        public List<SelectedConfigurationMatrixItem> SelectedConfigurationMatrixItems { get; set; } = new List<SelectedConfigurationMatrixItem>();
    }

    public class SelectedConfiguration
    {
        public Configuration Configuration { get; set; }
    }

    public class Configuration
    {
        public string Name { get; set; }
        public List<string> AvailableList { get; set; } = new List<string>();
    }

    public class SelectedConfigurationMatrixItem
    {
        public bool IsSelected { get; set; }
        public List<SelectedConfigurationMatrixItemElement> SelectedConfigurationMatrixItemElements { get; set; } = new List<SelectedConfigurationMatrixItemElement>();
    }

    public class SelectedConfigurationMatrixItemElement
    {
        public int CurrentSelectedIndex { get; set; }
    }

    public class WSRunResult
    {
        public Enums.RunResultEnum RunResult { get; set; }
        public int ExitCode { get; set; }
        public string Message { get; set; }
    }

    public class TestSuite
    {
        public string Name { get; set; }
    }

    public class Application
    {
        public List<WorkerService> WorkerServiceList { get; set; } = new List<WorkerService>();
    }

    /// <summary>A worker service of the application; Program is its .dll on this machine, run with dotnet.</summary>
    public class WorkerService
    {
        public string Name { get; set; }
        public string Program { get; set; }
    }

    /// <summary>A lab resource such as a DUT; Parent is the node that it is attached to.</summary>
    public class Resource
    {
        public string Uuid { get; set; }
        public string Name { get; set; }
        public Resource Parent { get; set; }
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }
}

namespace Keysight.TestingLab.Common.Exceptions
{
    public class CheckoutResourceException : Exception
    {
        public CheckoutResourceException(string message) : base(message) { }
    }
}

namespace Keysight.TestingLab.Common.ExtensionMethods
{
    public static class ResourceExtensions
    {
        /// <summary>Keeps the resources whose metadata holds every key of the filter with that value.</summary>
        public static List<Resource> GetResourcesByMetadata(this IEnumerable<Resource> resources, Dictionary<string, string> filter) =>
            resources.Where(r => filter.All(f => r.Metadata.TryGetValue(f.Key, out var value) && value == f.Value)).ToList();
    }
}
