/*
 * Root of the service-side settings, with one property for each section type, so that a caller can
 * fetch any section through Get<T> from BaseConfiguration. Each section is a plain class of
 * settable values, and this class only groups them.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Configuration.Models
{
	/// <summary>
	/// Each section type appears once here, which keeps Get&lt;T&gt; unambiguous; a second property
	/// of an existing type would leave only one of the two reachable by type.
	/// </summary>
	public class Configuration : BaseConfiguration
    {
        public SchedulerConfiguration SchedulerConfiguration { get; set; }
        public IngestionConfiguration IngestionConfiguration { get; set; }
        public OsQueryConfiguration OsQueryConfiguration { get; set; }
        public GrpcServerConfiguration GrpcServerConfiguration { get; set; }
        public GrpcClientConfiguration GrpcClientConfiguration { get; set; }
        public GrpcWatchDogConfiguration GrpcWatchDogConfiguration { get; set; }
        public WireGuardVpnConfiguration WireGuardVpnConfiguration { get; set; }
        public PluginSamlConfiguration PluginSamlConfiguration { get; set; }
        public ScriptExecutorConfiguration ScriptExecutorConfiguration { get; set; }
        public ServiceConfiguration ServiceConfiguration { get; set; }
        public NetworkRenewalConfiguration NetworkRenewalConfiguration { get; set; }
        public DevicePowerHeartBeatConfiguration DevicePowerHeartBeatConfiguration { get; set; }
        public UpdateConfiguration UpdateConfiguration { get; set; }
        public CrontabUpdateConfiguration CrontabUpdateConfiguration { get; set; }
        public LocalProxyConfiguration LocalProxyConfiguration { get; set; }
        public MemoryWatchDogConfiguration MemoryWatchDogConfiguration { get; set; }
        public SystemUpdatesConfiguration SystemUpdatesConfiguration { get; set; }
    }
}
