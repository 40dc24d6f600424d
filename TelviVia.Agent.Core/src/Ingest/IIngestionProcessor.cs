/*
 * Sends gathered FullPayloads to servers and reports success, the servers that accepted the
 * payload and an upload result. ConfigureCallbacks takes two async callbacks whose types match a
 * send: one takes the payload, the other takes the same tuple SendGatheredInfoAsync returns, plus
 * the payload. It also holds a settable list of lost events, a pause flag and a way to queue a
 * payload held back by scripts.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services.Payload;

namespace TelviVia.Agent.Core.Ingest
{
    public interface IIngestionProcessor
    {
        List<LostEvent> LostPayloadTypes { get; set; }
        void ConfigureCallbacks(Func<FullPayload, Task> beforeSendingPayloadCallback, Func<(bool success, List<Server> successfulServers, PayloadUploadResult payloadUploadResult), FullPayload, Task> afterSendingPayloadCallback);
        /// <summary>
        /// ingestionTriggerType names the trigger with the same enum used when gathering.
        /// </summary>
        Task<(bool success, List<Server> successfulServers, PayloadUploadResult payloadUploadResult)> SendGatheredInfoAsync(FullPayload fullPayload, AvailableProcessorEnum ingestionTriggerType);
        void AddPendingPayloadDueToScripts(FullPayload fullPayload);
        bool IsPauseEnabled { get; set; }
    }
}
