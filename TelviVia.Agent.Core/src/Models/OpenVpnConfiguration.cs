/*
 * Settings for an OpenVPN connection, adding a management port.
 */
namespace TelviVia.Agent.Core.Models;

public class OpenVpnConfiguration : VpnConfigurationBase
{
    public int ManagementPort { get; set; }
}
