/*
 * Notification tagged SendUserAlert with a body text and an untyped NotificationModule object.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class SendUserAlert : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.SendUserAlert;

        public object NotificationModule { get; set; }
        public string Body { get; set; }
    }
}
