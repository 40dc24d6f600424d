/*
 * Watches one entity's osquery event queries. Each check gathers only those queries and compares
 * the first result set with the one kept from before, reporting a change when the rows differ. A
 * send then gathers the full payload with no query filter. StartCheck clears the kept result, so
 * the next check takes a new baseline.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Extensions;
using TelviVia.Agent.Core.Gather;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.OsQuery;
using Microsoft.Extensions.Logging;

namespace TelviVia.Agent.Core.Events;

public class OsQueryEventManager : EventManagerBase, IOsQueryEventManager, IFirewallEventManager
{
    private readonly OsQueryConfiguration _osQueryConfiguration;

    public OsQueryEventManager(IServiceConfigurationManager serviceConfigurationManager, IGatherProcessor gatherProcessor, IIngestionProcessor ingestionProcessor, ILogger<OsQueryEventManager> logger) : base(gatherProcessor, ingestionProcessor, logger)
    {
        _osQueryConfiguration = serviceConfigurationManager.Get<OsQueryConfiguration>();

        FirstEventExecutionOccurred = false;
    }

    public override void ConfigureEvent(CancellationToken cancellationToken, AvailableProcessorEnum ingestionTriggerEnum, int intervalBetweenChecksInSeconds, string entityName)
    {
        base.ConfigureEvent(cancellationToken, ingestionTriggerEnum, intervalBetweenChecksInSeconds, entityName);

        // Picks queries whose Entity contains the entity name, ignoring case, so one name can
        // match several queries; with no match the list is empty.
        OsQueries = _osQueryConfiguration.EventQueries.Where(q => q.Entity.Contains(EntityName, System.StringComparison.InvariantCultureIgnoreCase))?.ToList();
    }

    public List<OsQueryQuery> OsQueries { get; set; }
    public OsQueryResult OsQueryResult { get; set; }

    public override void StartCheck(bool resume = false)
    {
        // Dropping the kept result makes the next check take a new baseline instead of comparing
        // with data from before the stop.
        OsQueryResult = null;

        if (!resume)
        {
            // A resumed check keeps the flag, so a new baseline can still trigger an immediate
            // send.
            FirstEventExecutionOccurred = false;
        }

        base.StartCheck(resume);
    }

    protected override async Task<(bool informationChanged, FullPayload? payload)> Gather()
    {
        return await GatherProcessor.GatherInfoAsync(ProcessorEnum, null);
    }

    protected override async Task<bool> InformationChanged()
    {
        var gatherResult = await GatherProcessor.GatherInfoAsync(ProcessorEnum, OsQueries);

        // Only the first query result is compared; any other matched queries are ignored here.
        if (gatherResult.informationChanged && gatherResult.payload.QueryResults.Count > 0)
        {
            var osQueryResult = gatherResult.payload.QueryResults.First().Value;
            if (OsQueryResult == null)
            {
                OsQueryResult = osQueryResult;

                // A payload is sent for a new baseline only after an earlier pass has completed
                // and the flag is set. The comparison below then compares the result with itself.
                if (FirstEventExecutionOccurred && SendPayloadOnFirstAvailableInfo)
                {
                    await GatherAndSendPayload();
                }
            }
            var informationChanged = !OsQueryExtension.Equals(OsQueryResult.Results, osQueryResult.Results);
            if (informationChanged)
            {
                OsQueryResult = osQueryResult;
            }

            return informationChanged;
        }

        return false;
    }
}
