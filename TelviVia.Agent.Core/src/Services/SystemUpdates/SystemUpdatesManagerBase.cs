/*
 * Base for system update managers. Subclasses add update information to a full payload for a given
 * processor. The gather start and end actions start as null and must be set before use.
 */
using System;
using System.Threading.Tasks;
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Services.SystemUpdates;

public abstract class SystemUpdatesManagerBase : ISystemUpdatesManager
{
    public Action OnGatherStart { get; set; } = null!;
    public Action OnGatherEnd { get; set; } = null!;

    public abstract Task<bool> AddSystemUpdatesInfoToPayload(FullPayload fullPayload,
        AvailableProcessorEnum availableProcessor);
}
