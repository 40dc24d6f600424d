/*
 * Runs the configured osquery queries for one gather trigger and packs their results, CPU and
 * memory use, and optionally Bluetooth devices, into a FullPayload. GatherInfoAsync is the entry
 * point: unless parallel mode is configured, it queues the trigger in a de-duplicating waiting
 * list and serialises gathers through a single-slot semaphore. It then refreshes the osquery
 * configuration and measures TriggerGatherAsync. TriggerGatherAsync picks the queries for the
 * trigger and the running OS and runs each through GatherOsQueryAsync, either serially or as
 * concurrent tasks. GatherOsQueryAsync wraps the osquery service call in timeout and retry
 * policies and can substitute placeholder data. The semaphore, waiting list, current configuration
 * and last trigger are instance state shared by all calls.
 */
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Converters;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Handlers.Enrollment.JwtToken;
using TelviVia.Agent.Core.Impersonation;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Mapper;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Models.OsQuery;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.Authentication;
using TelviVia.Agent.Core.Services.Bluetooth;
using TelviVia.Agent.Core.Services.OsQuery;
using TelviVia.Agent.Core.Services.PlatformManager;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Timeout;
using Polly.Wrap;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using TelviVia.Agent.Core.Extensions;

namespace TelviVia.Agent.Core.Gather
{
  
    /// <summary>
    /// One instance owns one semaphore of count 1, so in serial mode at most one gather at a time
    /// runs through it, and other triggers wait up to two minutes.
    /// </summary>
    [UsedImplicitly]
    public class GatherProcessor : IGatherProcessor
    {
        /// <summary>
        /// This title and the body below form the single placeholder row sent instead of real data
        /// when a query yields nothing and empty results are not allowed.
        /// </summary>
        private const string OsQueryErrorMessageTitle = "Error";
        private const string OsQueryErrorMessageBody = "A problem occurred when obtaining information about this entity.";
        /// <summary>
        /// The retry policy tests an entity with string.Contains against this whole text, so any
        /// substring also matches; for example "NETWORK" would match because of "NETWORKS".
        /// </summary>
        private const string RetryOsqueriesIfEmptyInformation = "USER_ACTIVE,HARDWARE,NETWORKS,SOFTWARES,SECURITY_CENTER,FIREWALL";
        /// <summary>
        /// The timeout policy wraps the retry policy, so these 45 seconds cover every attempt of
        /// one query plus the waits between them, not each attempt separately.
        /// </summary>
        private const int OsqueryExecutionTimeoutInSeconds = 45;
        /// <summary>
        /// These are retries after the first call, so a query can run at most three times.
        /// </summary>
        private const int MaxOsqueryRetries = 2;
        /// <summary>
        /// Each attempt creates a fresh impersonator; after three failed attempts the query is not
        /// run at all.
        /// </summary>
        private const int MaxImpersonationRetries = 3;
        private const int GatherSemaphoreTimeoutInMinutes = 2;
        /// <summary>
        /// Initial and maximum count are both 1, so a Release without a matching wait would throw
        /// SemaphoreFullException; semaphoreAcquired in GatherInfoAsync guards against that.
        /// </summary>
        private SemaphoreSlim _gatherSemaphore = new(1, 1);
        private readonly ILogger<IGatherProcessor> _logger;
        private readonly IServiceConfigurationManager _serviceConfigurationManager;
        private readonly IServiceProvider _serviceProvider;
        private readonly IBluetoothManager _bluetoothManager;
        private readonly IPlatformManager _platformManager;
        private readonly IMapper<Dictionary<string, OsQueryResult>, Dictionary<string, OsQueryResult>> _networkTypeMapper;
        /// <summary>
        /// This list holds triggers that are waiting for the semaphore, not the one that is
        /// running; it is always accessed under a lock on itself.
        /// </summary>
        private readonly List<AvailableProcessorEnum> _gathersWaitingList = new();
        /// <summary>
        /// Can stay null if the configuration manager has none yet; GatherInfoAsync replaces it
        /// only with a non-null refreshed value.
        /// </summary>
        private OsQueryConfiguration _osQueryConfiguration;
        /// <summary>
        /// Records the most recent trigger other than All; before any gather it holds the enum's
        /// default value.
        /// </summary>
        private AvailableProcessorEnum _lastProcessorName;
        public GatherProcessor (
            IServiceProvider serviceProvider,
            ILogger<IGatherProcessor> logger,
            IServiceConfigurationManager serviceConfigurationManager,
            IBluetoothManager bluetoothManager,
            IMapper<Dictionary<string, OsQueryResult>, Dictionary<string, OsQueryResult>> networkTypeMapper,
            IPlatformManager platformManager)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _serviceConfigurationManager = serviceConfigurationManager;
            _osQueryConfiguration = _serviceConfigurationManager.Get<OsQueryConfiguration>();
            if (_osQueryConfiguration == null)
            {
                // Try to get osqueryconfig again try to obtain as early as possible
                // because may comes from server
                _osQueryConfiguration = _serviceConfigurationManager.Get<OsQueryConfiguration>();
            }
            _bluetoothManager = bluetoothManager;
            _networkTypeMapper = networkTypeMapper;
            _platformManager = platformManager;
        }

        public AvailableProcessorEnum GetLastProcessorName()
        {
            return _lastProcessorName;
        }

        /// <summary>
        /// Returns (false, null) when the gather is dropped as a duplicate, times out waiting, or
        /// throws. When no query produced results, it can also return false together with an empty
        /// payload from TriggerGatherAsync.
        /// </summary>
        public async Task<(bool gathered, FullPayload fullPayLoad)> GatherInfoAsync(AvailableProcessorEnum gatherTrigger, List<OsQueryQuery> osQueries = null)
        {
            var gatherResult = (gathered: false, fullPayLoad: (FullPayload) null);
            // Tracks whether this call took the semaphore, so the finally block releases only what
            // was acquired; parallel gathers never touch it.
            var semaphoreAcquired = false;
            try
            {
                // ParallelMode here is read from the configuration held before the refresh below,
                // so a mode change takes effect from the next gather. With none held yet, the
                // gather runs serially.
                if (_osQueryConfiguration?.ParallelMode != true)
                {
                    // The check and the add happen under one lock, so two identical triggers
                    // cannot both queue. Example: while a HARDWARE gather runs, a second HARDWARE
                    // trigger waits in the list, and a third is discarded.
                    lock (_gathersWaitingList)
                    {
                        if (_gathersWaitingList.Contains(gatherTrigger))
                        {
                            _logger.LogWarning($"The gather {gatherTrigger} has been discarded for having the same type in queue.");
                            return gatherResult;
                        }
                        _gathersWaitingList.Add(gatherTrigger);
                    }
                    // This waits up to two minutes for the running gather to release the
                    // semaphore.
                    var gatherWaitingResult = await _gatherSemaphore.WaitAsync(TimeSpan.FromMinutes(GatherSemaphoreTimeoutInMinutes));
                    if (!gatherWaitingResult)
                    {
                        _logger.LogWarning($"The gather cannot be executed in the timeout. Another gather is under execution and this one is discarded. gatherTrigger: {gatherTrigger}");
                        // The trigger is removed on timeout, otherwise every later trigger of that
                        // type would be discarded as already queued.
                        lock (_gathersWaitingList) _gathersWaitingList.Remove(gatherTrigger);
                        return gatherResult;
                    }
                    semaphoreAcquired = true;
                    // The trigger leaves the list once it starts running, so a new trigger of the
                    // same type can queue behind it.
                    lock (_gathersWaitingList) _gathersWaitingList.Remove(gatherTrigger);
                }

                // This id ties together the log lines, each query result and the GatherEvent of
                // this run.
                var gatherEventId = Guid.NewGuid();
                _logger.LogDebug($"gatherEventId: {gatherEventId} gatherTrigger: {gatherTrigger} -Start");
                // All is not stored, so GetLastProcessorName keeps reporting the last specific
                // processor.
                if (gatherTrigger != AvailableProcessorEnum.All)
                {
                    _lastProcessorName = gatherTrigger;
                }

                var currentGatherEvent = new GatherEvent()
                {
                    GatherEventId = gatherEventId,
                    GatherStartDateTime = DateTime.UtcNow
                };

                // The configuration is re-read on every gather; a null read keeps the previous
                // configuration, which TriggerGatherAsync then uses for query selection and
                // ParallelMode.
                var osQueryRefreshedConfig = _serviceConfigurationManager.Get<OsQueryConfiguration>();
                if (osQueryRefreshedConfig != null)
                {
                    this._osQueryConfiguration = osQueryRefreshedConfig;
                }

                // MeasureExecution returns the delegate's result together with the CPU and memory
                // measured while the whole trigger ran.
                var (resultQueries, gatheringConsumptionCpu, gatheringConsumptionMemory) =
                    await ProcessConsumptionHelper.MeasureExecution(async () =>
                        await TriggerGatherAsync(gatherEventId, gatherTrigger, osQueries));
                gatherResult = resultQueries;

                // Timing and consumption are filled in only on success, and they replace the empty
                // GatherEvent that TriggerGatherAsync put in the payload.
                if (gatherResult.gathered)
                {
                    currentGatherEvent.GatherEndDateTime = DateTime.UtcNow;
                    currentGatherEvent.GatherMemoryConsumption = gatheringConsumptionMemory;
                    currentGatherEvent.GatherCpuPercentage = gatheringConsumptionCpu;
                    gatherResult.fullPayLoad.GatherEvents = currentGatherEvent;

                    _logger.LogDebug($"gatherEventId: {gatherEventId} gatherTrigger: {gatherTrigger} -End");
                }
            }
            catch (Exception e)
            {
                // Exceptions from queries that escape TriggerGatherAsync, such as in parallel
                // mode, end here and are only logged; the result keeps its last assigned value.
                _logger.LogException(e);
            }
            finally
            {
                if (semaphoreAcquired)
                {
                    _gatherSemaphore.Release();
                }
            }
            return (gatherResult.gathered, gatherResult.fullPayLoad);
        }

        /// <summary>
        /// Selects the queries, runs each one and collects the results by entity name. It returns
        /// false when nothing was produced; otherwise it maps network types and, for
        /// configuration-driven gathers, adds Bluetooth data.
        /// </summary>
        private async Task<(bool gathered, FullPayload fullPayLoad)> TriggerGatherAsync(Guid gatherEventId, AvailableProcessorEnum gatherTrigger, List<OsQueryQuery> osQueries = null)
        {
            // This must be captured before the null-coalescing assignment below, because
            // afterwards osQueries is never null; it decides whether Bluetooth is gathered.
            var hasCustomOsQueries = osQueries != null;
            // retrieve config if not set
            osQueries ??= _osQueryConfiguration.Queries.Where(q =>
                q.AvailableProcessors.Split(',', StringSplitOptions.TrimEntries).Contains(gatherTrigger.ToString(), StringComparer.InvariantCultureIgnoreCase)).ToList();

            // Configured queries match when their comma-separated AvailableProcessors list,
            // trimmed and compared case-insensitively, contains the trigger name. If none match,
            // the method returns with no payload and no Bluetooth gather.
            if (osQueries.Count == 0)
            {
                _logger.LogDebug($"gatherEventId: {gatherEventId} No osQueries found");
                return (false, null);
            }

            _logger.LogDebug($"gatherEventId: {gatherEventId} available osQueries: {string.Join(',', osQueries.Select(s => s.Entity))}");

            var stopwatch = Stopwatch.StartNew();

            // This query is deferred, so the platform filter runs again when it is counted for the
            // final log line.
            var queriesForThisPlatform = osQueries.Where(x => IsAllowedPlatform(x.AvailablePlatforms));
            var tasks = new List<Task>();
            // The dictionary is shared by all query tasks, so every Add on it happens under lock
            // (fullPayload).
            var fullPayload = new FullPayload
            {
                QueryResults = new Dictionary<string, OsQueryResult>(),
                GatherEvents = new GatherEvent()
            };

            foreach (var osQuery in queriesForThisPlatform)
            {
                // Special case for windows update: while the service is running the query is skipped and placeholder data is sent
                if (osQuery.Entity == "SYSTEM_UPDATES" && _platformManager.IsWindows())
                {
                    // The using disposes the controller at the end of each loop iteration; if
                    // Windows Update is running, SYSTEM_UPDATES gets the placeholder row and its
                    // query is skipped.
                    using var wuauserv = new ServiceController("wuauserv");
                    var winUpdateService = new [] {
                        wuauserv
                    };
                    var winUpdateRunning = winUpdateService.Where(s => s.Status == ServiceControllerStatus.Running);
                    if (winUpdateRunning.Any()) 
                    {
                        var placeholderData = new Dictionary<string, string>() { { OsQueryErrorMessageTitle, OsQueryErrorMessageBody } };
                        var systemUpdatesQueryResult = new OsQueryResult()
                        {
                            GatherEventId = gatherEventId,
                            Results = new List<Dictionary<string, string>> { placeholderData }
                        };
                    
                        // The lock is still needed here, because in parallel mode earlier queries
                        // may already be adding results.
                        lock (fullPayload)
                        {
                            fullPayload.QueryResults.Add("SYSTEM_UPDATES", systemUpdatesQueryResult);
                        }
                        continue;
                    }
                }

                // The local function captures this iteration's osQuery, so each parallel task runs
                // its own query rather than the last one in the loop.
                async Task ExecuteOsQuery()
                {
                    var gatheringResult = (entityName: osQuery.Entity, osQueryResult: (OsQueryResult)null);
                    var stopwatch = Stopwatch.StartNew();
                    var (measuredResult, gatheringCpu, gatheringMemory) = await ProcessConsumptionHelper.MeasureExecution(async () =>
                    {
                        // USER_ACTIVE triggered by UninstallAgentService skips impersonation and
                        // runs through the non-impersonated path with token 0.
                        if (osQuery.HasToImpersonate
                            && !("USER_ACTIVE".Equals(osQuery.Entity) && gatherTrigger == AvailableProcessorEnum.UninstallAgentService))
                        {
                            //in this case we need to retry the impersonation because we are facing concurrency problems while
                            //executing other osqueries

                            for (int attempts = 0; attempts < MaxImpersonationRetries; attempts++)
                            {
                                // The query runs inside the using block, so the impersonated token
                                // stays valid until GatherOsQueryAsync completes; the impersonator
                                // is disposed afterwards.
                                using (IIdentityImpersonator impersonator = Di.Get<IIdentityImpersonator>())
                                {
                                    impersonator.Configure(new DefaultIdentityImpersonatorConfig());
                                    var impersonationResult = impersonator.ImpersonateLoggedOnUser();
                                    if (impersonationResult == null || !impersonationResult.Succeeded)
                                    {
                                        _logger.LogWarning($"{nameof(TriggerGatherAsync)}    Failed to impersonate user");
                                        continue;
                                    }
                                    _logger.LogDebug($"{nameof(TriggerGatherAsync)}    User impersonated: {impersonationResult}");
                                    // Queries that disallow empty results ask GatherOsQueryAsync
                                    // to retry and to substitute placeholder data.
                                    gatheringResult = await GatherOsQueryAsync(gatherEventId, osQuery.Entity, osQuery.SqlQuery, impersonationResult.UserToken, !osQuery.AllowEmptyResult);
                                }
                                // The loop is left after the first successful impersonation even
                                // if the query returned nothing; only impersonation failures lead
                                // to another attempt.
                                break;
                            }
                            return gatheringResult;
                        }
                        //this is used in the Not impersonated context
                        return await GatherOsQueryAsync(gatherEventId, osQuery.Entity, osQuery.SqlQuery, 0, !osQuery.AllowEmptyResult);
                    });
                    gatheringResult = measuredResult;

                    // The result is null when impersonation failed every attempt, or when a query
                    // that allows empty results produced none; nothing is added for that entity.
                    if (gatheringResult.osQueryResult == null)
                    {
                        _logger.LogWarning($"Query '{osQuery.Entity}' returned null result");
                        return;
                    }

                    gatheringResult.osQueryResult.GatherCpuPercentage = gatheringCpu;
                    gatheringResult.osQueryResult.GatherMemoryConsumption = gatheringMemory;

                    // The entity name is the dictionary key; Add throws on a duplicate key, which
                    // serial mode logs below and parallel mode surfaces through Task.WhenAll.
                    if (gatheringResult.osQueryResult.Results != null)
                    {
                        lock (fullPayload)
                        {
                            fullPayload.QueryResults.Add(gatheringResult.entityName, gatheringResult.osQueryResult);
                        }
                    }

                    stopwatch.Stop();
                    _logger.LogDebug($"Query '{osQuery.Entity}' took {stopwatch.ElapsedMilliseconds} ms");
                }
                // Unwrap makes the stored task complete when the async query finishes, not when
                // its first await yields, so WhenAll really waits for every query.
                if (_osQueryConfiguration.ParallelMode)
                {
                    tasks.Add(Task.Factory.StartNew(() =>
                    {
                        return ExecuteOsQuery();
                    }, TaskCreationOptions.LongRunning).Unwrap());
                }
                else
                {
                    // Serial queries are awaited one by one, and a failing query is logged without
                    // stopping the remaining ones.
                    try
                    {
                        await Task.Factory.StartNew(async () =>
                        {
                            await ExecuteOsQuery();
                        }, TaskCreationOptions.LongRunning).Unwrap();
                    }
                    catch (Exception e)
                    {
                        _logger.LogException(e);
                    }
                }
            }
            if (_osQueryConfiguration.ParallelMode)
            {
                _logger.LogTrace($"Executing queries in parallel");
                // Awaiting WhenAll rethrows the first query exception; the exception leaves this
                // method and is logged by GatherInfoAsync, and any partial payload is dropped.
                await Task.WhenAll(tasks);
            }
            stopwatch.Stop();
            _logger.LogDebug($"Executed {queriesForThisPlatform.Count()} queries in {stopwatch.ElapsedMilliseconds} ms");

            // check if any OS query returned results
            if (!fullPayload.QueryResults.Any())
            {
                // GatherInfoAsync returns this empty payload with gathered set to false, and the
                // network mapping and Bluetooth steps are skipped.
                return (false, fullPayload);
            }
            // map queries to specify the type of the network interface
            fullPayload.QueryResults = await _networkTypeMapper.FromAsync(fullPayload.QueryResults);
            // If args amount is 0, then we assume that this is a main gather. In this case, we can also gather Bluetooth info.
            if (!hasCustomOsQueries)
            {
                // Bluetooth runs only when the queries came from configuration, and after the
                // network mapper, so its entry never passes through that mapper.
                var bluetoothGatherStartTime = DateTime.UtcNow;
                var (bluetoothGatheringResult, cpuConsumptionForBluetooth, memoryConsumptionForBluetooth) = await ProcessConsumptionHelper.MeasureExecution(GetBluetoothDevices);
                if (bluetoothGatheringResult != null)
                {
                    if (bluetoothGatheringResult.Any())
                    {
                        fullPayload.QueryResults.Add("BLUETOOTH", new OsQueryResult
                        {
                            Results = bluetoothGatheringResult,
                            GatherMemoryConsumption = memoryConsumptionForBluetooth,
                            GatherCpuPercentage = cpuConsumptionForBluetooth,
                            GatherStartDateTime = bluetoothGatherStartTime,
                            GatherEndDateTime = DateTime.UtcNow
                        });
                    }
                }
            }

            return (true, fullPayload);
        }

        /// <summary>
        /// Turns each Bluetooth device into a flat property dictionary. It returns null instead of
        /// an empty list, so the caller adds a BLUETOOTH entry only when devices exist.
        /// </summary>
        private async Task<List<Dictionary<string, string>>> GetBluetoothDevices()
        {
            var bluetoothDevicesInfo = await _bluetoothManager.GetBluetoothDevices();
            var bluetoothInformation = new List<Dictionary<string, string>>();
            foreach (var device in bluetoothDevicesInfo)
            {
                _logger.LogTrace("Adding Bluetooth device inside the payload: " + device.Name);
                var dictionary = ClassToDictionaryConverter.Convert(device);
                bluetoothInformation.Add(dictionary);
            }
            if (bluetoothInformation.Any())
            {
                _logger.LogInformation($"Obtained a total of {bluetoothInformation.Count} Bluetooth devices");
                return bluetoothInformation;
            }
            return null;
        }

        /// <summary>
        /// Runs one SQL query through IInteractiveOsQueryService, resolved from a scope that is
        /// disposed when the method returns. Token 0 is used for the non-impersonated context. With
        /// setErrorMessageIfEmptyData, the method never returns a null result, because empty or
        /// failed outcomes become the placeholder row.
        /// </summary>
        private async Task<(string entityName, OsQueryResult osQueryResult)> GatherOsQueryAsync(Guid gatherEventId, string entityName, string sqlQuery, nint userToken = 0, bool setErrorMessageIfEmptyData = false)
        {
            _logger.LogDebug($"gatherEventId: {gatherEventId} entityName: {entityName}   -Start");
            var gatherResult = (entityName, osQueryResult: (OsQueryResult)null);

            try
            {
                using var serviceScope = _serviceProvider.CreateScope();
                var osQueryService = serviceScope.ServiceProvider.GetRequiredService<IInteractiveOsQueryService>();
                // the timeout policy to make the Polly policy to throw a TimeoutRejectedException
                var timeoutPolicy = Policy.TimeoutAsync(TimeSpan.FromSeconds(OsqueryExecutionTimeoutInSeconds), TimeoutStrategy.Pessimistic);
                // the retry policy because some times we are bloqued if we execute a query and it is still running
                var retryPolicy = Policy
                    .HandleResult<OsQueryResult>(osQueryResult =>
                        (osQueryResult.Results == null || (setErrorMessageIfEmptyData && osQueryResult.Results.Count == 0))
                        && RetryOsqueriesIfEmptyInformation.Contains(entityName))
                    .WaitAndRetryAsync(MaxOsqueryRetries,
                    i => TimeSpan.FromSeconds(_osQueryConfiguration.RetryIntervalSecondsTimeout),
                    (result, timespan, retryNo, context) =>
                    {
                        _logger.LogWarning($"Retry number {retryNo} within {timespan.TotalSeconds}s.");
                    });
                // The timeout is the outer policy and uses the pessimistic strategy, so it stops
                // waiting after 45 s even if the call ignores cancellation. Example: HARDWARE
                // returning zero rows while empty data is not allowed is retried twice, each after
                // RetryIntervalSecondsTimeout seconds, all within those 45 s.
                var policyWrap = timeoutPolicy.WrapAsync(retryPolicy);
                // Counts calls across retries, so only the first attempt is logged at debug level
                // and later ones as warnings.
                var attempts = 0;

                if (osQueryService is IInteractiveOsQueryService service)
                {
                    // The token set on the service determines the user context of the query, so it
                    // must be set before executing the policy.
                    service.SetUserToken(userToken);
                }

                var response = await policyWrap.ExecuteAndCaptureAsync(async () =>
                {
                    var msg = $"Gathering entity {entityName}";
                    if (++attempts == 1)
                    {
                        _logger.LogDebug(msg);
                    }
                    else
                    {
                        _logger.LogWarning($"{msg}. Attempt {attempts}");
                    }
                    return await osQueryService.GatherOsQueryAsync(gatherEventId, sqlQuery);
                });


                // The acceptance test mirrors the retry predicate: a null Results value is always
                // rejected, and an empty list is rejected only when empty data is not allowed.
                if (response.Result.Results != null && (!setErrorMessageIfEmptyData || response.Result.Results.Count > 0))
                {
                    gatherResult.osQueryResult = response.Result;
                }
                else
                {
                    _logger.LogWarning($"Cannot obtain information about entity {entityName}");
                }
            }
            catch (Exception e)
            {
                // Any failure here, including a timeout or a result the capture did not produce,
                // leaves osQueryResult null, which the block below may then replace.
                _logger.LogException(e);
            }

            _logger.LogDebug($"gatherEventId: {gatherEventId} entityName: {entityName} -End");

            // The substitution also applies after exceptions, so entities that disallow empty
            // results always reach the payload with either data or the single error row.
            if (setErrorMessageIfEmptyData)
            {
                if (gatherResult.osQueryResult == null || gatherResult.osQueryResult.Results == null || gatherResult.osQueryResult.Results.Count == 0)
                {
                    // Send placeholder data
                    var placeholderData = new Dictionary<string, string>();
                    placeholderData.Add(OsQueryErrorMessageTitle, OsQueryErrorMessageBody);
                    gatherResult.osQueryResult = new OsQueryResult()
                    {
                        GatherEventId = gatherEventId,
                        Results = new List<Dictionary<string, string>> { placeholderData }
                    };
                }
            }
            return gatherResult;
        }

        /// <summary>
        /// Example: for "Windows,Linux" on a Linux host, the Windows check fails on the OS test and
        /// the Linux check passes; the text matching is substring-based and case-insensitive.
        /// </summary>
        private bool IsAllowedPlatform(string queryAllowedPlatforms)
        {
            if (CheckPlatform(System.Runtime.InteropServices.OSPlatform.Windows, queryAllowedPlatforms))
            {
                return true;
            }
            if (CheckPlatform(System.Runtime.InteropServices.OSPlatform.Linux, queryAllowedPlatforms))
            {
                return true;
            }
            if (CheckPlatform(System.Runtime.InteropServices.OSPlatform.OSX, queryAllowedPlatforms))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Both conditions must hold: the platform's ToString text occurs in the allowed list, and
        /// the platform manager reports the machine as that platform.
        /// </summary>
        private bool CheckPlatform(System.Runtime.InteropServices.OSPlatform currentPlatform, string queryAllowedPlatforms)
        {
            if (queryAllowedPlatforms.Contains(currentPlatform.ToString(), StringComparison.InvariantCultureIgnoreCase) && _platformManager.IsOsPlatform(currentPlatform))
            {
                return true;
            }

            return false;
        }
    }
}
