/*
 * Shared VPN client settings: an optional executable path per OS, a socket timeout in
 * milliseconds, a connect timeout in seconds, and a health-check interval and ping switch.
 */
namespace TelviVia.Agent.Core.Models
{
	public abstract class VpnConfigurationBase
	{
		public string? WindowsExecutablePath { get; set; }
		public string? LinuxExecutablePath { get; set; }
		public string? OsxExecutablePath { get; set; }
		public int SocketOperationsTimeoutInMilliseconds { get; set; }
		public int VpnConnectionTimeoutInSeconds { get; set; }
        public int VpnConnectivityHealthCheckIntervalInSeconds { get; set; }
        public bool VpnConnectivityHealthCheckPingEnabled { get; set; }
    }
}
