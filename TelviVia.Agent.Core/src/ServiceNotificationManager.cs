/*
 * Keeps a registry of notification-aware services and the notifications each wants.
 * GetServiceNotifications hands out the live dictionary, so callers see later subscriptions.
 */
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core
{
    public class ServiceNotificationManager : IServiceNotificationManager
    {
        private readonly Dictionary<INotificationAwareService, List<ServiceNotificationEnum>> _notificationAwareServices;

        public ServiceNotificationManager()
        {
            _notificationAwareServices = new Dictionary<INotificationAwareService, List<ServiceNotificationEnum>>();
        }

        public void Subscribe(INotificationAwareService notificationAwareService, List<ServiceNotificationEnum> notificationsOfInterest)
        {
            // The indexer replaces any earlier entry, so a second Subscribe for the same service
            // keeps only its latest list.
            _notificationAwareServices[notificationAwareService] = notificationsOfInterest;
        }

        public Dictionary<INotificationAwareService, List<ServiceNotificationEnum>> GetServiceNotifications()
        {
            return _notificationAwareServices;
        }
    }
}
