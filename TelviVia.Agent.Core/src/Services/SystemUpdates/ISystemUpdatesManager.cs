/*
 * Declares adding system update information to a FullPayload for a given processor, with settable
 * OnGatherStart and OnGatherEnd actions.
 */
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services.SystemUpdates
{
    public interface ISystemUpdatesManager
    {
        Task<bool> AddSystemUpdatesInfoToPayload(FullPayload fullPayload, AvailableProcessorEnum availableProcessor);
        Action OnGatherStart { get; set; }
        Action OnGatherEnd { get; set; }
    }
}
