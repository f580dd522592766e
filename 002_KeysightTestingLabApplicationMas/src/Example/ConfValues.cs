namespace Keysight.TestingLab.ApplicationMaster.Example
{
    /// <summary>
    /// Holds the OS and DUT type values as plain strings.
    /// </summary>
    public class ConfValues
    {
        public string OS { get; set; }
        public string DutType { get; set; }
    }
}
