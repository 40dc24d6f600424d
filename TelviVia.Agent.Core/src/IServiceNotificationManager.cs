/*
 * Contract for registering a service for chosen notification kinds and for reading back every
 * service with its list.
 */
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core
{
    public interface IServiceNotificationManager
    {
        void Subscribe(INotificationAwareService notificationAwareService, List<ServiceNotificationEnum> notificationsOfInterest);
        Dictionary<INotificationAwareService, List<ServiceNotificationEnum>> GetServiceNotifications();
    }
}
