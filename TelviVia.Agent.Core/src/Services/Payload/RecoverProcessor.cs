/*
 * Sends a recovery payload when the ingestion servers become reachable again. The constructor
 * registers ServerStatusReceivedCallback with the server manager, and each status report records
 * whether any server was up. Only a change from none up to some up starts a background Recover
 * run. Recover gathers a full payload, adds the ingestion processor's lost events as the RECOVER
 * query result and sends it, removing those events only on success. Until SetCancellationToken is
 * called the token is the default one, which never signals cancellation.
 */
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Converters;
using TelviVia.Agent.Core.Gather;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Services.Payload
{
    public class RecoverProcessor : IRecoverProcessor
    {
        private readonly ILogger<RecoverProcessor> _logger;
        private readonly IGatherProcessor _gatherProcessor;
        private readonly IIngestionProcessor _ingestionProcessor;
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Starts true, so recovery needs a report with no server up before one with a server up.
        /// </summary>
        private bool _lastServerStatus;

        public RecoverProcessor(ILogger<RecoverProcessor> logger, IGatherProcessor gatherProcessor, IIngestionProcessor ingestionProcessor, IServerManager serverManager)
        {
            _logger = logger;
            _gatherProcessor = gatherProcessor;
            _ingestionProcessor = ingestionProcessor;
            _lastServerStatus = true;
            // Registered at construction, so reports can arrive before SetCancellationToken has
            // been called.
            serverManager.ConfigureCallbacks(ServerStatusReceivedCallback, null);
        }

        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        private List<Dictionary<string, string>> GetLostEvents()
        {
            List<Dictionary<string, string>> lostEvents = new();
            // Keeps list order, which Recover relies on when it removes the first lostEvents.Count
            // entries after a successful send.
            foreach (LostEvent le in _ingestionProcessor.LostPayloadTypes)
            {
                lostEvents.Add(ClassToDictionaryConverter.Convert(le));
            }
            return lostEvents;
        }

        /// <summary>
        /// Returns true only when both gathering and sending succeed; the sent lost events are removed
        /// only then, so a failed attempt keeps them for the next reconnection.
        /// </summary>
        private async Task<bool> Recover()
        {
            (bool succeeded, FullPayload fullPayload) =  await _gatherProcessor.GatherInfoAsync(AvailableProcessorEnum.Recover);

            if (succeeded)
            {
                var lostEvents = GetLostEvents();
                // Lost events travel as the rows of a query result named RECOVER inside the full
                // payload.
                fullPayload.QueryResults.Add("RECOVER", new Models.OsQuery.OsQueryResult
                {
                    Results = lostEvents
                });

                bool recoverSent = (await _ingestionProcessor.SendGatheredInfoAsync(fullPayload, AvailableProcessorEnum.Recover)).success;

                if (recoverSent)
                {
                    _logger.LogInformation("Successfully sent a recover payload");
                    // Only the events sent are removed, so events lost while the send was in flight
                    // are kept for the next recovery.
                    _ingestionProcessor.LostPayloadTypes.RemoveRange(0, lostEvents.Count);
                    return true;
                }
                else
                {
                    _logger.LogError("Unable to ingest information of a recover payload");
                }
            }
            else
            {
                _logger.LogError("Unable to gather information to send a recover payload");
            }
            return false;
        }

        private void ServerStatusReceivedCallback(List<Server> serversUsed)
        {
            // Once cancelled, reports are ignored and _lastServerStatus stops being updated.
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // An empty list counts as no server available.
            bool anyServerAvailable = serversUsed.Any(s => s.Status);
            
            // if connection has been recovered
            // and the ingestion is not already running
            if (anyServerAvailable && !_lastServerStatus)
            {
                // E.g. reports of down, down, up start one recovery on the third report, and a
                // later up report starts none until a down report is seen. The task is not
                // awaited, so the callback returns at once and failures are logged inside the
                // task.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _logger.LogInformation("Starting the Recover process task");
                        if (!await Recover())
                        {
                            _logger.LogError("The recover process exited unsuccessfully");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogException(ex);
                    }
                }, _cancellationToken);
            }
            // Updated after the check so that the next report is compared against this one.
            _lastServerStatus = anyServerAvailable;
        }
    }
}
