/*
 * Adds WireGuard settings to VpnConfigurationBase: a second per-OS path for status, a connect
 * retry cap, a disconnect timeout in seconds, and a list of WireGuardParameter replacements.
 */
using TelviVia.Agent.Core.Configuration.Models;
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Models
{
	public class WireGuardVpnConfiguration : VpnConfigurationBase
    {
        public string? WindowsExecutablePathStatus { get; set; }
        public string? LinuxExecutablePathStatus { get; set; }
        public string? OsxExecutablePathStatus { get; set; }
        public int MaximumWireGuardConnectRetries { get; set; }
        public List<WireGuardParameter> ParameterReplacement { get; set; }
        public int VpnDisconnectionTimeoutInSeconds { get; set; }
    }
}
