/*
 * Notification tagged SchedulerConfigurationReceived that carries the full and light payload cron
 * intervals as integers.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class SchedulerConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.SchedulerConfigurationReceived;

        public int FullPayloadCronInterval { get; set; }
        public int LightPayloadCronInterval { get; set; }
    }
}
