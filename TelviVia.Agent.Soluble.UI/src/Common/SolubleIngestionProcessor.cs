/*
 * Changes only the payload header of the base IngestionProcessor. After the base builds the
 * account and header, the type is forced to "soluble", and the account key value is taken from an
 * environment variable when that variable is set. Everything else in ingestion comes unchanged
 * from the base.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.Requirements;
using TelviVia.Agent.Core.Services.Tag;

namespace TelviVia.Agent.Soluble.Common;

/// <summary>
/// Sends soluble payloads: their type is "soluble" and their tag the one the program settled on
/// (file name or --telrevotag), kept in the TelreVoTag environment variable.
/// </summary>
public class SolubleIngestionProcessor : IngestionProcessor
{
    /// <summary>
    /// Passes every dependency to the base unchanged; this class keeps no state of its own.
    /// </summary>
    public SolubleIngestionProcessor(ILogger<IngestionProcessor> logger, IServiceConfigurationManager serviceConfigurationManager,
        INetworkHelper networkHelper, IHttpClientServiceWrapper httpClientWrapper, IServerManager serverManager, IKvStore kvStore,
        ITagManager tagManager, IPlatformManager platformManager, IRequirementsService requirementsService,
        IDeviceDomainInfoManager deviceDomainInfoManager)
        : base(logger, serviceConfigurationManager, networkHelper, httpClientWrapper, serverManager, kvStore, tagManager,
            platformManager, requirementsService, deviceDomainInfoManager)
    {
    }

    protected override async Task<(PayloadAccountInfo account, PayloadHeader header)> BuildPayloadHeader(AvailableProcessorEnum ingestionTriggerType)
    {
        var (account, header) = await base.BuildPayloadHeader(ingestionTriggerType);
        // Replaces whatever type the base chose, for every trigger type.
        header.Type = "soluble";
        // If TelreVoTag is not set, the key value the base built stays in place.
        account.KeyValue = Environment.GetEnvironmentVariable("TelreVoTag") ?? account.KeyValue;
        return (account, header);
    }
}
