/*
 * Seconds between gRPC watchdog checks, and how long to wait for a server reply.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
    public class GrpcWatchDogConfiguration
    {
        public int IntervalBetweenChecksInSeconds { get; set; }
        public int ServerResponseTimeoutInSeconds { get; set; }
    }
}
