/*
 * Notification tagged PayloadTimeChanged that carries the new time and a policy, both as strings.
 */
using TelviVia.Agent.Core.Configuration.Models;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class PayloadTimeChanged : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.PayloadTimeChanged;

        public string Time { get; set; }
        public string Policy { get; set; }
    }
}
