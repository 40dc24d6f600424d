using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core
{
    /// <summary>
    /// A service told of the server notifications it subscribed to.
    /// </summary>
    public interface INotificationAwareService
    {
        Task Notify(IServiceNotification serviceNotification, CancellationToken cancellationToken);
    }
}
