/*
 * On/off switch, the memory size in megabytes that triggers a restart, and minutes between checks.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class MemoryWatchDogConfiguration
    {
        public bool Enabled { get; set; }
        public int MemoryToTriggerRestartInMb { get; set; }
        public int IntervalBetweenChecksInMinutes { get; set; }
    }
}
