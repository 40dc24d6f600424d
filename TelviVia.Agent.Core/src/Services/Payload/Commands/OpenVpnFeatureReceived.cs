/*
 * A notification saying whether the OpenVPN feature is switched on, tagged
 * OpenVPN-feature-received.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands;

public class OpenVpnFeatureReceived : ServiceNotificationBase
{
    public bool Enabled { get; set; }

    public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.OpenVpnFeatureReceived;
}
