/*
 * A notification carrying a received agent VPN configuration, tagged by default as the
 * OpenVPN-configuration-received type.
 */
using TelviVia.Agent.Core.Models.Payload;

namespace TelviVia.Agent.Core.Services.Payload.Commands;

public class OpenVpnConfigurationReceived : ServiceNotificationBase
{
    public AgentVpnConfig Config { get; set; }

    public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.OpenVpnConfigurationReceived;
}
