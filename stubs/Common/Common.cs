// Stand-in for the lab framework's contexts, entities and enums: plain data with only the members
// that the two programs use. The real framework is a server that commands other machines.
using System.Collections.Generic;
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
    }

    public class ClientSubmitContext
    {
        public TestPlan TestPlan { get; set; }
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
}
