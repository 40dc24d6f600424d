/*
 * Notification tagged AgentLateralVisibilityScanReceived that carries an AgentLateralVisibility
 * object.
 */
using TelviVia.Agent.Core.Models.Payload;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class AgentLateralVisibilityReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.AgentLateralVisibilityScanReceived;

        public AgentLateralVisibility AgentLateralVisibility { get; set; }
    }
}
