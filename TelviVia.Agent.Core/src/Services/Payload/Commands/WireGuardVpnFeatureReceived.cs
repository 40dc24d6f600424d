/*
 * Notification tagged WireGuardVpnFeatureReceived that carries one Enabled flag.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class WireGuardVpnFeatureReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.WireGuardVpnFeatureReceived;

        public bool Enabled { get; set; }
    }
}
