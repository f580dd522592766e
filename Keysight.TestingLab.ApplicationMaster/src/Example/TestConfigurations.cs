namespace Keysight.TestingLab.TestConstants
{
    /// <summary>
    /// Holds the test configuration values of one matrix item, the build version to test and the
    /// DUT that runs it, as plain strings.
    /// </summary>
    public class TestConfigurations
    {
        public string OS { get; set; }
        public string DutType { get; set; }
        public string HppVersion { get; set; }
        public string HppVersionInfo { get; set; }
        public string ImageType { get; set; }
        public string MachineType { get; set; }
        public string YoctoVersion { get; set; }
        public string TestType { get; set; }
        public string TargetTestVersion { get; set; }
        public string DutName { get; set; }
    }
}
