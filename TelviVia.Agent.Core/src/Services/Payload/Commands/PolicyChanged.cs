/*
 * Policy change notification; its type has no initializer, so it holds the enum's zero value
 * unless set.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class PolicyChanged : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; }

        public string Policy { get; set; }
    }
}
