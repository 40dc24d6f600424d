/*
 * Notification tagged UpdateInformationReceived that carries an application version string.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class UpdateInformationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.UpdateInformationReceived;
        public string AppVersion { get; set; }
    }
}
