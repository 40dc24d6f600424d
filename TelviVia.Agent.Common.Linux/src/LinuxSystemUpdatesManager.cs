/*
 * Reports no system updates on Linux: it signals gather end at once and returns false without
 * touching the payload.
 */
using System.Threading.Tasks;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Services.SystemUpdates;

namespace TelviVia.Agent.Common.Linux;

public class LinuxSystemUpdatesManager : SystemUpdatesManagerBase
{
    public override Task<bool> AddSystemUpdatesInfoToPayload(FullPayload fullPayload, AvailableProcessorEnum availableProcessor)
    {
        OnGatherEnd?.Invoke();
        return Task.FromResult(false);
    }
}
