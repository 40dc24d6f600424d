/*
 * Interval and timeout, both in seconds, for the device power heartbeat watchdog.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class DevicePowerHeartBeatConfiguration
    {
        public int WatchDogIntervalInSeconds { get; set; }
        public int WatchDogTimeoutInSeconds { get; set; } 
    }
}
