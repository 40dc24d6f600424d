/*
 * WireGuard form of VpnConfigurationChanged that fixes the type to
 * WireGuardVpnConfigurationChanged.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class WireGuardVpnConfigurationChanged : VpnConfigurationChanged
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.WireGuardVpnConfigurationChanged;
    }
}
