/*
 * Notification tagged PolicyUserMessageChanged that carries the policy's user message text.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class PolicyUserMessageChanged : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.PolicyUserMessageChanged;

        public string PolicyUserMessage { get; set; }
    }
}
