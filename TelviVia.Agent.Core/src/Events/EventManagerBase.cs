/*
 * Runs a polling loop for one entity. Each pass asks a subclass whether its information changed,
 * and if it did, gathers a full payload and sends it for ingestion. ConfigureEvent supplies the
 * outer token, interval and entity name. StartCheck runs CheckChanges on a long-running task tied
 * to a fresh internal token source. StopEvent disables the loop, cancels that source and waits for
 * the task in the background. Concurrent GatherAndSendPayload calls share a sending flag and a
 * pending count, so one send runs at a time. A payload equal to the last one sent within a minute
 * is dropped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Gather;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;

namespace TelviVia.Agent.Core.Events;

public abstract class EventManagerBase
{
    // Constants -----------------------------------------------------------

    private const int EventCancellationTimeoutInSeconds = 120;

    // 1 minute 
    private const int MinWindowBetweenPayloadsInSeconds = 60;


    // Fields --------------------------------------------------------------

    private bool _sendingPayload;
    /// <summary>
    /// Counts GatherAndSendPayload calls that have entered and not yet left, including the one
    /// sending. A value above one means a newer call is waiting.
    /// </summary>
    private int _payloadsToSend;
    /// <summary>
    /// Unwrapped task of the current CheckChanges loop, waited on by StopEvent.
    /// </summary>
    private Task _eventTask;
    /// <summary>
    /// Copy of the payload from the last successful send, used with _lastSentPayloadDateTime to
    /// drop repeats.
    /// </summary>
    private FullPayload? _lastSentPayload;
    /// <summary>
    /// MinValue puts the first payload far outside the 60-second duplicate window.
    /// </summary>
    private DateTime _lastSentPayloadDateTime = DateTime.MinValue;


    // Properties ----------------------------------------------------------

    public int IntervalBetweenChecksInSeconds { get; set; } = 30;


    // Constructors -------------------------------------------------------
    protected EventManagerBase(IGatherProcessor gatherProcessor, IIngestionProcessor ingestionProcessor, ILogger<EventManagerBase> logger)
    {
        Logger = logger;
        GatherProcessor = gatherProcessor;
        IngestionProcessor = ingestionProcessor;
        _sendingPayload = false;
        SendPayloadOnFirstAvailableInfo = false;
    }


    // Configue Callbacks Methods ------------------------------------------

    public void ConfigureCallbacks(Action changesDetectedCallback)
    {
        ChangesDetectedCallback = changesDetectedCallback;
    }


    // Configue Event Methods ----------------------------------------------

    public virtual void ConfigureEvent(CancellationToken cancellationToken, AvailableProcessorEnum processorEnum, int intervalBetweenChecksInSeconds, string entityName)
    {
        EntityName = entityName;
        ProcessorEnum = processorEnum;
        CancellationToken = cancellationToken;
        // Created here so StopEvent has a source to check even before any StartCheck; StartCheck
        // replaces it.
        InternalCancellationTokenSource = new CancellationTokenSource();
        IntervalBetweenChecksInSeconds = intervalBetweenChecksInSeconds;
    }


    // Properties ----------------------------------------------------------

    public ILogger<EventManagerBase> Logger { get; }
    public CancellationToken CancellationToken { get; set; }
    public IGatherProcessor GatherProcessor { get; }
    public IIngestionProcessor IngestionProcessor { get; }
    public AvailableProcessorEnum ProcessorEnum { get; set; }
    public bool EventIsEnabled { get; set; }
    public bool SendPayloadOnFirstAvailableInfo { get; set; }
    public CancellationTokenSource InternalCancellationTokenSource { get; set; }
    public string EntityName { get; set; }
    public bool FirstEventExecutionOccurred { get; set; }
    public Action ChangesDetectedCallback { get; set; }

    // Process Methods -----------------------------------------------------

    public virtual void StartCheck(bool resume = false)
    {
        Logger.LogInformation("Starting event with entity " + EntityName);

        EventIsEnabled = true;

        // A cancelled source cannot be reset, so each start gets a new one.
        InternalCancellationTokenSource = new CancellationTokenSource();
        // StartNew with an async lambda yields a Task<Task>. Unwrap makes _eventTask finish only
        // when CheckChanges ends, not at its first await. The token only prevents the start if it
        // is already cancelled.
        _eventTask = Task.Factory.StartNew(async () => { await CheckChanges(); }, InternalCancellationTokenSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
    }

    public void StopEvent()
    {
        EventIsEnabled = false;

        if (!InternalCancellationTokenSource.IsCancellationRequested)
        {
            Logger.LogInformation("Cancelling event task for entity " + EntityName);
            InternalCancellationTokenSource.Cancel();
        }

        // The wait runs on a pool thread, so StopEvent returns at once and only logs whether the
        // loop ended within 120 seconds. If the outer token is already cancelled, this wait never
        // starts.
        _ = Task.Run(() =>
        {
            try
            {
                if (_eventTask == null)
                {
                    return;
                }

                Logger.LogInformation("Waiting event task with entity " + EntityName + " to be cancelled");
                // Wait rethrows the error of a faulted loop wrapped in an exception, which the
                // catch below logs.
                if (_eventTask.Wait(TimeSpan.FromSeconds(EventCancellationTimeoutInSeconds)))
                {
                    Logger.LogInformation("Event task with entity " + EntityName + " was successfully completed");
                }
                else
                {
                    Logger.LogWarning("Event task with entity " + EntityName + " was not completed before the event cancellation timeout");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }, CancellationToken);
    }

    /// <summary>
    /// With runOneTime it makes one check and skips the interval delay. Otherwise it repeats every
    /// IntervalBetweenChecksInSeconds until the event is disabled or either token is cancelled.
    /// Other errors are logged and retried after one second.
    /// </summary>
    public async Task CheckChanges(bool runOneTime = false)
    {
        // The loop keeps the source it started with, so a StartCheck after StopEvent cannot keep
        // it running.
        var internalCancellationTokenSource = InternalCancellationTokenSource;
        do
        {
            try
            {
                // Lets StopEvent end the loop on the next pass even if the cancellation was not
                // observed during a delay.
                if (!EventIsEnabled)
                {
                    Logger.LogInformation("Event is disabled for entity " + EntityName + ". Won't check more changes.");
                    break;
                }

                Logger.LogDebug("Checking for " + EntityName + " changes");

                if (await InformationChanged())
                {
                    Logger.LogDebug("Detected changes for " + EntityName);

                    if (ChangesDetectedCallback != null)
                    {
                        ChangesDetectedCallback.Invoke();
                    }

                    await GatherAndSendPayload();
                }

                // Set after the first pass whether or not a change was found.
                FirstEventExecutionOccurred = true;

                if (!runOneTime)
                {
                    // Only the internal token cuts this delay short. Outer cancellation is seen by
                    // the loop condition once the delay ends.
                    await Task.Delay(TimeSpan.FromSeconds(IntervalBetweenChecksInSeconds), internalCancellationTokenSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                Logger.LogTrace("Task signaled to terminate by TaskCanceledException");
                break;
            }
            catch (OperationCanceledException)
            {
                Logger.LogTrace("Task signaled to terminate by OperationCanceledException");
                break;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);

                try
                {
                    // This pause uses the outer token, so StopEvent does not shorten it; the loop
                    // condition then sees the internal cancellation.
                    await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken);
                }
                catch (TaskCanceledException)
                {
                    Logger.LogTrace("Task signaled to terminate by TaskCanceledException");
                    break;
                }
                catch (OperationCanceledException)
                {
                    Logger.LogTrace("Task signaled to terminate by OperationCanceledException");
                    break;
                }
            }

            if (runOneTime)
            {
                break;
            }
        } while (!CancellationToken.IsCancellationRequested && !internalCancellationTokenSource.IsCancellationRequested);
    }

    /// <summary>
    /// Example: A is sending when B and C arrive, making the count 3. When A finishes, the count is
    /// 2. The first waiter to take the flag sees 2 &gt; 1 and returns, and the last one then
    /// gathers and sends alone.
    /// </summary>
    public async Task GatherAndSendPayload()
    {
        _payloadsToSend++;

        // Polls the flag every second instead of locking. Outer cancellation ends the wait by
        // rethrowing to the caller.
        while (_sendingPayload)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken);
            }
            catch (OperationCanceledException)
            {
                // This caller leaves the queue without reaching the finally below.
                _payloadsToSend--;
                throw;
            }
        }

        _sendingPayload = true;

        try
        {
            // A later caller is already waiting and will gather fresher data, so this call is
            // dropped without gathering.
            if (_payloadsToSend > 1)
            {
                Logger.LogInformation("Payload generated by event " + EntityName + " discarded due to queued event");
                return;
            }

            var gatherResult = await Gather();

            if (gatherResult.informationChanged)
            {
                // Checked again because another call may have queued during the gather.
                if (_payloadsToSend > 1)
                {
                    Logger.LogInformation("Payload generated by event " + EntityName + " discarded due to queued event");
                    return;
                }

                // A payload is a duplicate only if it was sent within the last 60 seconds and is
                // equal after transient gather fields are ignored. Identical content after the
                // window is sent again.
                if ((DateTime.UtcNow - _lastSentPayloadDateTime).TotalSeconds < MinWindowBetweenPayloadsInSeconds && _lastSentPayload != null && CheckIfPayloadsAreEquals(gatherResult.payload, _lastSentPayload))
                {
                    Logger.LogInformation("Payload generated by event " + EntityName + " discarded due to duplicate content");
                    return;
                }

                // Copied before sending, as the send adds its header and tags; it becomes the last
                // payload for the duplicate check only once the send succeeds.
                var payloadToSend = gatherResult.payload.Clone();

                (var ingestResult, var _) = await IngestionProcessor.SendGatheredInfoAsync(gatherResult.payload, ProcessorEnum);

                // A failed send keeps the previous payload and time, so later payloads are still
                // compared with the last one that actually went out.
                if (ingestResult)
                {
                    _lastSentPayloadDateTime = DateTime.UtcNow;
                    _lastSentPayload = payloadToSend;

                    if (SendPayloadOnFirstAvailableInfo)
                    {
                        // Works as a one-shot flag: the first successful send after it is set logs
                        // this message and clears it.
                        SendPayloadOnFirstAvailableInfo = false;
                        Logger.LogInformation("The payload generated by event " + EntityName + " has been sent");
                    }
                }
                else
                {
                    Logger.LogWarning("Payload generated by event " + EntityName + " cannot be sent");
                }
            }
        }
        finally
        {
            // Runs on every exit from the try, including the early discards, so the count and flag
            // stay balanced.
            _payloadsToSend--;
            _sendingPayload = false;
        }
    }

    /// <summary>
    /// Compares two payloads by their JSON text after clearing per-gather fields on clones. Two
    /// nulls count as equal, and one null counts as unequal.
    /// </summary>
    public static bool CheckIfPayloadsAreEquals(FullPayload fullPayload1, FullPayload fullPayload2)
    {
        if (fullPayload1 == null && fullPayload2 == null)
        {
            return true;
        }

        if (fullPayload1 == null || fullPayload2 == null)
        {
            return false;
        }

        // Clone payloads to perform modifications
        var clonedPayload1 = fullPayload1.Clone();
        var clonedPayload2 = fullPayload2.Clone();

        // Remove any transient information at this level, such as event id and cpu/memory usage
        clonedPayload1.GatherEvents = null;
        clonedPayload2.GatherEvents = null;

        // Both sides get the same id and one captured time, so these fields can never cause a
        // difference.
        var defaultGuid = new Guid();
        var date = DateTime.UtcNow;

        foreach (var queryResult in clonedPayload1.QueryResults)
        {
            queryResult.Value.GatherEventId = defaultGuid;
            queryResult.Value.GatherStartDateTime = date;
            queryResult.Value.GatherEndDateTime = date;
            queryResult.Value.GatherCpuPercentage = 0;
            queryResult.Value.GatherMemoryConsumption = 0;
        }

        foreach (var queryResult in clonedPayload2.QueryResults)
        {
            queryResult.Value.GatherEventId = defaultGuid;
            queryResult.Value.GatherStartDateTime = date;
            queryResult.Value.GatherEndDateTime = date;
            queryResult.Value.GatherCpuPercentage = 0;
            queryResult.Value.GatherMemoryConsumption = 0;
        }

        // The ordinal text comparison means any field not blanked above, such as the query result
        // rows, decides the outcome.
        var serializedPayload1 = JsonConvert.SerializeObject(clonedPayload1);
        var serializedPayload2 = JsonConvert.SerializeObject(clonedPayload2);

        return string.Equals(serializedPayload1, serializedPayload2);
    }


    // Abstract Methods ----------------------------------------------------

    protected abstract Task<bool> InformationChanged();
    /// <summary>
    /// When informationChanged is false, GatherAndSendPayload sends nothing.
    /// </summary>
    protected abstract Task<(bool informationChanged, FullPayload? payload)> Gather();
}
