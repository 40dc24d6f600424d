/*
 * Declares turning a PayloadReceived into a list of IServiceNotification, and registering a
 * callback for policy changes.
 */
using TelviVia.Agent.Core.Services.Payload.Commands;

namespace TelviVia.Agent.Core.Services.Payload
{
    public interface IPayloadParser
    {
        void ConfigureCallbacks(Action payloadPolicyChangedCallback);
        List<IServiceNotification> GetServiceNotifications(PayloadReceived payloadResult);
    }
}
