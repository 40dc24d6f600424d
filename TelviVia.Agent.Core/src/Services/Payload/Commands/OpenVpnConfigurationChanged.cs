/*
 * A VPN configuration-changed notification whose type tag defaults to the OpenVPN value.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands;

public class OpenVpnConfigurationChanged : VpnConfigurationChanged
{
    public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.OpenVpnConfigurationChanged;
}
