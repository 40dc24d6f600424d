/*
 * Notification tagged ServerConfigurationReceived that carries the ingestion servers as one
 * string.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class ServerConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.ServerConfigurationReceived;

        public string IngestionServers { get; set; }
    }
}
