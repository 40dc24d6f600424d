/*
 * Notification tagged WireGuardVpnConfigurationReceived that carries an AgentVpnFarm named FarmId
 * and an AgentVpnConfig.
 */
using TelviVia.Agent.Core.Models.Payload;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class WireGuardVpnConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.WireGuardVpnConfigurationReceived;

        public AgentVpnFarm FarmId { get; set; }
        public AgentVpnConfig Config { get; set; }
    }
}
