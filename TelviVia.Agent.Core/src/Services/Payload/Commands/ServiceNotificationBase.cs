/*
 * Abstract base that makes each notification expose a settable notification type.
 */
namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public abstract class ServiceNotificationBase : IServiceNotification
    {
        public abstract ServiceNotificationEnum ServiceNotificationType { get; set; }
    }
}
