/*
 * Detects changes by running a command and comparing its output with the output kept from the
 * previous run. The command, parameters, comparison and parsing come from subclasses. When a
 * change is reported, the base class gathers a full payload, and Parse supplies its IpTables
 * tokens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using TelviVia.Agent.Core.Executor;
using TelviVia.Agent.Core.Gather;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Models;
using Microsoft.Extensions.Logging;

namespace TelviVia.Agent.Core.Events;

public abstract class ProcessExecutorEventManager : EventManagerBase
{
    private readonly IProcessExecutor _processExecutor;
    private string _processOutput;

    protected ProcessExecutorEventManager(IGatherProcessor gatherProcessor, IIngestionProcessor ingestionProcessor, ILogger<ProcessExecutorEventManager> logger, IProcessExecutor processExecutor) : base(gatherProcessor, ingestionProcessor, logger)
    {
        _processExecutor = processExecutor;
    }

    protected abstract string Command { get; }
    protected abstract string Parameters { get; }

    protected abstract List<JToken> Parse();
    protected abstract bool InformationChangedSpecific(string oldOutput, string newOutput);

    public override void ConfigureEvent(System.Threading.CancellationToken cancellationToken, AvailableProcessorEnum ingestionTriggerEnum, int intervalBetweenChecksInSeconds, string entityName)
    {
        base.ConfigureEvent(cancellationToken, ingestionTriggerEnum, intervalBetweenChecksInSeconds, entityName);
    }

    protected override async Task<(bool informationChanged, FullPayload? payload)> Gather()
    {
        var gatherResult = await GatherProcessor.GatherInfoAsync(ProcessorEnum, null);
        // Overwrites IpTables on the gathered payload with the tokens from the subclass's Parse.
        gatherResult.payload.IpTables = Parse();
        return gatherResult;
    }

    protected override Task<bool> InformationChanged()
    {
        (var result, var newOutput, var _, var _) = _processExecutor.Execute(Command, Parameters, true, TimeSpan.FromSeconds(20), true, false, true);
        if (result == 0)
        {
            // The first successful run only records a baseline and reports no change.
            if (_processOutput == null)
            {
                _processOutput = newOutput;
                return Task.FromResult(false);
            }

            var informationChanged = InformationChangedSpecific(_processOutput, newOutput);
            // The baseline is replaced only on a reported change, so small drifts that
            // InformationChangedSpecific ignores keep being measured against the same output.
            if (informationChanged)
            {
                _processOutput = newOutput;
            }

            return Task.FromResult(informationChanged);
        }

        // A failed run after a recorded output counts as one change and clears the baseline, so
        // the next success starts afresh without reporting a change.
        if (!string.IsNullOrEmpty(_processOutput))
        {
            _processOutput = null;
            return Task.FromResult(true);
        }

        return Task.FromResult(false);
    }
}
