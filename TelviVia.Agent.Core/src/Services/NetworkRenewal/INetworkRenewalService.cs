/*
 * Declares a network renewal service that is generic over a NetworkRenewalType subtype, with a
 * termination callback, a Start method that takes a CancellationToken and returns success as a
 * boolean, and queries for whether renewal is active or enabled.
 */
using TelviVia.Agent.Core.Models;
using System.Threading;
namespace TelviVia.Agent.Core.Services.NetworkRenewal
{
    public interface INetworkRenewalService<TNetworkRenewalType> : INotificationAwareService where TNetworkRenewalType : NetworkRenewalType
    {
        void ConfigureCallbacks(Action networkRenewalTerminationCallback);
        Task<bool> Start(CancellationToken cancellationToken);
        bool IsRenewalProcessActive();
        bool IsEnabled();
    }
}
