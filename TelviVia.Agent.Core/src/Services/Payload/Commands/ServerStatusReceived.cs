/*
 * Notification tagged ServerStatusReceived that carries the list of servers with their status.
 */
using TelviVia.Agent.Core.Models;
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class ServerStatusReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } =
            ServiceNotificationEnum.ServerStatusReceived;

        public List<Server> ServersStatus { get; set; }
    }
}
