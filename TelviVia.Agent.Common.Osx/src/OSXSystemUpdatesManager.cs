using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.SystemUpdates;

namespace TelviVia.Agent.Common.Osx;

public class OSXSystemUpdatesManager : SystemUpdatesManagerBase
{
    /// <summary>
    /// Reports nothing, as on Linux. It signals that gathering has ended and returns false.
    /// </summary>
    public override Task<bool> AddSystemUpdatesInfoToPayload(FullPayload fullPayload, AvailableProcessorEnum availableProcessor)
    {
        OnGatherEnd?.Invoke();
        return Task.FromResult(false);
    }
}
