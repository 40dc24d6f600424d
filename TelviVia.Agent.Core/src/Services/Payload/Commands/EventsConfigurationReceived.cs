/*
 * Notification tagged EventsConfigurationReceived with seven nullable event switches.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class EventsConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.EventsConfigurationReceived;
        /// <summary>
        /// Being nullable, each flag can be left unset (null), which is distinct from an explicit
        /// false.
        /// </summary>
        public bool? FirewallEventEnabled { get; set; }
        public bool? NetworkEventEnabled { get; set; }
        public bool? SessionEventEnabled { get; set; }
        public bool? ProductEventEnabled { get; set; }
        public bool? SecurityCenterEventEnabled { get; set; }
        public bool? CloseEventEnabled { get; set; }
        public bool? UninstallEventEnabled { get; set; }
    }
}
