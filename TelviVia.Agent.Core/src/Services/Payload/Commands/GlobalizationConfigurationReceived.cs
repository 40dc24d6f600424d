/*
 * Notification tagged GlobalizationConfigurationReceived that carries a language value as a plain
 * string.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class GlobalizationConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.GlobalizationConfigurationReceived;

        public string Language { get; set; }
    }
}
