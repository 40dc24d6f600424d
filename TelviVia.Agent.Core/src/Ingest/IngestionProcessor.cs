/*
 * Sends gathered monitoring payloads and recent log lines to the configured servers over HTTP.
 * SendGatheredInfoAsync is the entry point. It tags the payload and, on Windows, waits up to two
 * minutes for any active network renewal to finish. It then retries log uploads for servers whose
 * earlier upload failed and resends payloads queued by AddPendingPayloadDueToScripts. Finally it
 * builds the header, runs the before-send callbacks, sends through SendGatheredInfoInternalAsync
 * and runs the after-send callbacks. The internal sender walks the server queue, resolves the
 * local IP and MAC used to reach each server, posts with retries and, on a success result, can
 * upload the service and UI logs. State shared across calls: the two pending lists, the last
 * trigger type, the lost-event list, and a cancellation source that the renewal service's callback
 * cancels.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.Common;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services;
using TelviVia.Agent.Core.Services.DeviceDomainInfo;
using TelviVia.Agent.Core.Services.NetworkRenewal;
using TelviVia.Agent.Core.Services.Payload;
using TelviVia.Agent.Core.Services.PlatformManager;
using TelviVia.Agent.Core.Services.Requirements;
using TelviVia.Agent.Core.Services.Tag;

namespace TelviVia.Agent.Core.Ingest;

public class IngestionProcessor : IIngestionProcessor
{
    #region Private const

    /// <summary>
    /// Compared by exact equality with a caught exception's message; a match selects the
    /// certificate warning and also logs the inner exception's message.
    /// </summary>
    private const string CertificateVerificationFailExceptionMessage =
        "The SSL connection could not be established, see inner exception.";

    /// <summary>
    /// Matched with Contains, so any message that includes this text counts as a timeout. When
    /// proxy URL, username and password are all set, the warning names the proxy instead of the
    /// server.
    /// </summary>
    private const string ServerTimeoutExceptionMessage =
        "The request was canceled due to the configured HttpClient.Timeout";

    /// <summary>
    /// Matched with Contains; a match logs that the connection opened but the upload could not
    /// complete.
    /// </summary>
    private const string ServiceUnavailableExceptionMessage = "Error while copying content to a stream";
    /// <summary>
    /// The server loop returns once this many servers have been dequeued without success. With
    /// three servers queued, the checks see 0, then 1, then 2 tried, so the third server is never
    /// attempted.
    /// </summary>
    private const int MaximumNumberOfServersToRetryPayloadSending = 2;
    /// <summary>
    /// Polling period of WaitUntilRenewalProcessTerminates; the termination token can end a wait
    /// early.
    /// </summary>
    private const int IntervalBetweenNetworkRenewalStatusCheckInSeconds = 5;
    /// <summary>
    /// Upper bound on how long a send waits for an active network renewal; once it passes, the
    /// payload is sent anyway.
    /// </summary>
    private const int WaitingTimeForCompletedNetworkRenovationInMinutes = 2;

    #endregion

    #region Private fields

    private readonly INetworkHelper _networkHelper;
    private readonly ILogger<IngestionProcessor> _logger;
    private readonly IServiceConfigurationManager _serviceConfigurationManager;
    private readonly IHttpClientServiceWrapper _httpClientWrapper;
    private readonly IServerManager _serverManager;
    /// <summary>
    /// Filled by AddPendingPayloadDueToScripts. Each entry is resent at the start of the next
    /// SendGatheredInfoAsync and removed only once it is properly sent.
    /// </summary>
    private readonly List<FullPayload> _pendingPayloadsDueToScripts;
    /// <summary>
    /// Servers that accepted a payload but whose log upload failed. They are retried on the next
    /// SendGatheredInfoAsync, using each server's LastPayloadSentTimestamp.
    /// </summary>
    private readonly List<Server> _pendingServersToSendLogs;
    /// <summary>
    /// Assigned only on Windows, so every use sits behind an IsWindows check; elsewhere this field,
    /// _taskDelayer and the token source stay null.
    /// </summary>
    private readonly INetworkRenewalService<NetworkRenewalType> _networkRenewalService;
    private readonly ITaskDelayer _taskDelayer;
    private readonly IKvStore _kvStore;
    private readonly ITagManager _tagManager;
    private readonly IDeviceDomainInfoManager _deviceDomainInfoManager;
    private readonly IRequirementsService _requirementsService;

    /// <summary>
    /// Seeded in the constructor and refreshed before each header build and send; a null from the
    /// configuration manager keeps the previous value.
    /// </summary>
    private IngestionConfiguration _ingestionConfiguration;
    private ServiceConfiguration _serviceConfiguration;
    /// <summary>
    /// Multicast delegate; ConfigureCallbacks appends to it, so repeated registration accumulates
    /// handlers.
    /// </summary>
    private Func<FullPayload, Task>? _beforeSendingPayloadCallback;
    private Func<(bool success, List<Server> successfulServers, PayloadUploadResult payloadUploadResult), FullPayload, Task>? _afterSendingPayloadCallback;
    /// <summary>
    /// Set near the end of each SendGatheredInfoAsync call. Queued script payloads are stamped with
    /// it before that update, so they carry the previous call's trigger type, or the enum default
    /// on the first call.
    /// </summary>
    private AvailableProcessorEnum _lastIngestionTriggerType;
    /// <summary>
    /// Cancelled by NetworkRenewalTerminationCallback to cut the polling delay short. A cancelled
    /// source cannot be reset, so SendGatheredInfoAsync replaces it before starting a new wait.
    /// </summary>
    private CancellationTokenSource _networkRenewalTerminationTokenSource;
    private readonly IPlatformManager _platformManager;

    #endregion

    /// <summary>
    /// Reads the ingestion configuration once up front. On Windows it also resolves the renewal
    /// service and task delayer from the Di container and registers the termination callback.
    /// </summary>
    public IngestionProcessor(
        ILogger<IngestionProcessor> logger,
        IServiceConfigurationManager serviceConfigurationManager,
        INetworkHelper networkHelper,
        IHttpClientServiceWrapper httpClientWrapper,
        IServerManager serverManager,
        IKvStore kvStore,
        ITagManager tagManager,
        IPlatformManager platformManager,
        IRequirementsService requirementsService,
        IDeviceDomainInfoManager deviceDomainInfoManager)
    {
        _logger = logger;
        _networkHelper = networkHelper;
        _serviceConfigurationManager = serviceConfigurationManager;
        _ingestionConfiguration = _serviceConfigurationManager.Get<IngestionConfiguration>();
        _httpClientWrapper = httpClientWrapper;
        _serverManager = serverManager;
        _kvStore = kvStore;
        _pendingPayloadsDueToScripts = new List<FullPayload>();
        _pendingServersToSendLogs = new List<Server>();
        _tagManager = tagManager;
        _platformManager = platformManager;
        _requirementsService = requirementsService;
        _deviceDomainInfoManager = deviceDomainInfoManager;
        LostPayloadTypes = new List<LostEvent>();

        if(_platformManager.IsWindows()) 
        {
            _networkRenewalService = Di.Get<INetworkRenewalService<NetworkRenewalType>>();
            // When renewal ends, the callback cancels the token source, so a pending wait ends at
            // once instead of on the next five-second poll.
            _networkRenewalService.ConfigureCallbacks(NetworkRenewalTerminationCallback);
            _taskDelayer = Di.Get<ITaskDelayer>();
            _networkRenewalTerminationTokenSource = new CancellationTokenSource();
        }
    }

    /// <summary>
    /// Copied into the header's ServicePaused flag each time a header is built.
    /// </summary>
    public bool IsPauseEnabled { get; set; }

    /// <summary>
    /// Gets one LostEvent, holding the trigger name and a Unix-seconds timestamp, each time a main
    /// payload send fails; entries are only added here.
    /// </summary>
    public List<LostEvent> LostPayloadTypes { get; set; }

    /// <summary>
    /// Null arguments are skipped, so either callback can be registered alone. Both are combined
    /// with +=, so handlers from earlier calls stay registered.
    /// </summary>
    public void ConfigureCallbacks(Func<FullPayload, Task> beforeSendingPayloadCallback,
        Func<(bool success, List<Server> successfulServers, PayloadUploadResult payloadUploadResult), FullPayload, Task> afterSendingPayloadCallback)
    {
        if (beforeSendingPayloadCallback != null)
        {
            _beforeSendingPayloadCallback += beforeSendingPayloadCallback;
        }

        if (afterSendingPayloadCallback != null)
        {
            _afterSendingPayloadCallback += afterSendingPayloadCallback;
        }
    }

    /// <summary>
    /// Send a payload and start the log sending process
    /// </summary>
    public async Task<(bool success, List<Server> successfulServers, PayloadUploadResult payloadUploadResult)> SendGatheredInfoAsync(
        FullPayload fullPayload,
        AvailableProcessorEnum ingestionTriggerType)
    {
        // Named tuple returned at the end. It stays (false, null, null) if an exception is thrown
        // before the main send finishes, because the catch only logs.
        var result = (wasProperlySent: false, servers: (List<Server>)null, result: (PayloadUploadResult)null);
        try
        {
            // Tags are built before the emptiness check, so an empty payload still leaves with its
            // Tags set.
            fullPayload.Tags = _tagManager.CreateFullPayloadTags(fullPayload);

            // An empty payload returns early. Pending queues, header, callbacks and the lost-event
            // list are left untouched.
            if (fullPayload.QueryResults == null || !fullPayload.QueryResults.Any())
            {
                _logger.LogDebug("Empty payload");

                return (false, null, null);
            }

            if(_platformManager.IsWindows())
            {
                _logger.LogInformation("Checking if a network renewal process is active");
                if (_networkRenewalService.IsRenewalProcessActive())
                {
                    // A source cancelled by an earlier renewal would make the new Task.Delay throw
                    // at once and end the wait immediately, so a fresh source is created first.
                    if(_networkRenewalTerminationTokenSource.IsCancellationRequested)
                        _networkRenewalTerminationTokenSource = new CancellationTokenSource();

                    // Races the two-minute delay against the polling loop. Whichever finishes
                    // first only decides which message is logged; the send continues in both
                    // cases.
                    var delayTask = _taskDelayer.Delay(TimeSpan.FromMinutes(WaitingTimeForCompletedNetworkRenovationInMinutes));
                    var whenTerminatesTask = WaitUntilRenewalProcessTerminates();
                    if (await Task.WhenAny(delayTask, whenTerminatesTask) == delayTask)
                    {
                        _logger.LogWarning("The network renewal process has taken longer than the configured timeout. The payload will be attempted to be sent anyway.");
                    }
                    else
                    {
                        _logger.LogInformation("The renewal process was completed before the maximum time limit. The payload can now be sent.");
                    }
                }
            }

            _logger.LogInformation("Checking if there are pending logs to send to server");
            if (_pendingServersToSendLogs.Any())
            {
                // Walks the list backwards so RemoveAt(i) after a success does not shift entries
                // still to be visited.
                for (int i = _pendingServersToSendLogs.Count - 1; i >= 0; i--)
                {
                    var server = _pendingServersToSendLogs[i];
                    var serverAddress = server.Address;
                    // The returned client is only checked for null here; the log upload itself
                    // goes through the wrapper's PostAsJsonAsync.
                    var httpClient = await _httpClientWrapper.GetClient(true, serverAddress);
                    if (httpClient == null)
                    {
                        _logger.LogInformation("HttpClient is null. Not sending payload.");
                        continue;
                    }

                    // No MAC is passed, so SendLogsAsync resolves the interface again. The
                    // timestamp ties the logs to the last payload this server accepted.
                    var isLogSent = await SendLogsAsync(serverAddress,
                        payloadTimestamp: server.LastPayloadSentTimestamp);

                    if (isLogSent)
                    {
                        _logger.LogInformation(
                            $"The resending of logs to server {serverAddress} has been successful.");
                        _pendingServersToSendLogs.RemoveAt(i);
                    }
                    else
                    {
                        _logger.LogWarning(
                            $"The resending of logs to server {serverAddress} has failed. Will try to resend on next payload execution.");
                    }
                }
            }

            _logger.LogInformation("Checking if there are pending payloads to send to server due to scripts");
            if (_pendingPayloadsDueToScripts.Any())
            {
                // Walks backwards for the same reason; a payload that fails again stays queued for
                // the next call.
                for (int i = _pendingPayloadsDueToScripts.Count - 1; i >= 0; i--)
                {
                    var pendingPayload = _pendingPayloadsDueToScripts[i];
                    pendingPayload.IngestTriggerType = _lastIngestionTriggerType;
                    _logger.LogInformation("Sending a pending payload due to script execution");
                    // Sent straight through the internal sender. The queued payload's header is
                    // reused as it stands, and no before-send callbacks run or lost event is
                    // recorded for it.
                    var pendingResult = await SendGatheredInfoInternalAsync(pendingPayload);
                    if (pendingResult.wasProperlySent)
                    {
                        _logger.LogInformation("Resend of payload due to scripts change has been successfully sent");
                        _pendingPayloadsDueToScripts.RemoveAt(i);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Resend of payload due to scripts change has failed. The agent will try to send this payload in the next information sent to the server");
                    }

                    // Runs after every resend attempt, whether it succeeded or failed.
                    _afterSendingPayloadCallback?.Invoke(pendingResult, pendingPayload);
                }
            }

            _logger.LogInformation($"Sending payload of type {ingestionTriggerType}");

            // Construir cabecera del informe/payload a enviar
            _logger.LogInformation("Building payload header");
            // Rebuilt on each call, so the timestamp, token, pause state, update-failure flag and
            // PowerShell status reflect the moment of sending.
            var payloadHeader = await BuildPayloadHeader(ingestionTriggerType);
            fullPayload.TelreVo = payloadHeader.header;
            fullPayload.AccountInfo = payloadHeader.account;
            // True only when the payload carries at least one script modification; null and empty
            // both give false.
            fullPayload.TelreVo.ScriptsModifications =
                fullPayload.ScriptsModifications != null && fullPayload.ScriptsModifications.Count > 0;
            fullPayload.IngestTriggerType = ingestionTriggerType;
            fullPayload.IngestTriggerDateTime = DateTime.UtcNow;

            // Recorded before sending, so queued resends on the next call reuse this trigger type.
            _lastIngestionTriggerType = ingestionTriggerType;
            if (_beforeSendingPayloadCallback != null)
            {
                // GetInvocationList splits the multicast delegate so every handler's task is
                // awaited together. Invoking the delegate directly would return only the last
                // handler's task.
                await Task.WhenAll(_beforeSendingPayloadCallback.GetInvocationList()
                    .Cast<Func<FullPayload, Task>>().Select(callback => callback(fullPayload)));
            }
            result = await SendGatheredInfoInternalAsync(fullPayload);

            // Only the main payload adds a lost event; queued resends above do not.
            if (!result.wasProperlySent)
            {
                _logger.LogInformation("Unable to send payload to server or it not responded");
                LostPayloadTypes.Add(new LostEvent { Name = fullPayload.IngestTriggerType.ToString(), Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds() });
            }

            if (_afterSendingPayloadCallback != null)
            {
                // Each subscriber's task is awaited, as with the before-send callbacks above.
                await Task.WhenAll(_afterSendingPayloadCallback.GetInvocationList()
                    .Cast<Func<(bool, List<Server>, PayloadUploadResult), FullPayload, Task>>().Select(callback => callback(result, fullPayload)));
            }

            _logger.LogInformation($"Finalizing the sending of the payload of type {ingestionTriggerType}");
        }
        catch (Exception exception)
        {
            // Exceptions from tagging, the renewal wait, callbacks or sending are logged and
            // swallowed; the caller receives the result as it stood at that point.
            _logger.LogException(exception);
        }

        return result;
    }

    /// <summary>
    /// Adds a pending payload due to a script modification 
    /// </summary>
    public void AddPendingPayloadDueToScripts(FullPayload fullPayload)
    {
        // No deduplication is done; adding the same payload twice queues it twice.
        _pendingPayloadsDueToScripts.Add(fullPayload);
    }

    /// <summary>
    /// Builds the account info and header for one send. It refreshes the ingestion configuration
    /// first; without any configuration the account tag value is an empty string. The token and the
    /// update-failure flag are read from the key-value store. As a protected virtual method, a
    /// derived class can override it.
    /// </summary>
    protected virtual async Task<(PayloadAccountInfo account, PayloadHeader header)> BuildPayloadHeader(
        AvailableProcessorEnum ingestionTriggerType)
    {
        try
        {
            var ingestionConfiguration = _serviceConfigurationManager.Get<IngestionConfiguration>();
            if (ingestionConfiguration != null)
            {
                _ingestionConfiguration = ingestionConfiguration;
            }

            var accountInfo = new PayloadAccountInfo
            {
                KeyName = "TAG",
                KeyValue = _ingestionConfiguration != null ? _ingestionConfiguration.TelrevoTag : string.Empty
            };

            var monitorType = ingestionTriggerType.ToString();
            var accessToken = _kvStore.Get("Token", false) as string;
            // If the store returns null, AgentUpdateFailed stays null in the header rather than
            // false.
            bool? agentUpdateFailed = (bool?)_kvStore.Get("UpdateHasFailed", true);

            // ServiceStopped is true for both stop and uninstall triggers, and ServiceInstalled is
            // false only for uninstall. PowerShellDisabled is the negation of the PowerShell
            // requirement status.
            var payloadHeader = new PayloadHeader()
            {
                Timestamp = new DateTimeOffset(DateTime.UtcNow).ToUnixTimeSeconds().ToString("D"),
                Type = "service",
                Platform = _platformManager.GetPlatformName().ToUpper(),
                Version = VersionHelper.GetFileVersion(),
                MonitorType = monitorType,
                Token = accessToken,
                ServiceStopped = ingestionTriggerType == AvailableProcessorEnum.StopAgentService ||
                                 ingestionTriggerType == AvailableProcessorEnum.UninstallAgentService,
                ServiceInstalled = ingestionTriggerType != AvailableProcessorEnum.UninstallAgentService,
                ServicePaused = IsPauseEnabled,
                AgentUpdateFailed = agentUpdateFailed,
                PowerShellDisabled = !_requirementsService.GetStatus(RequirementEnum.PowerShell)
            };

            _logger.LogInformation("Created payload header");

            return (accountInfo, payloadHeader);
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Delivers one payload to the servers in queue order. It refreshes both configurations and
    /// appends system-update, account and device-domain tags. For each server it resolves IP and
    /// MAC, then posts with retries. It stops at the first success result, after
    /// MaximumNumberOfServersToRetryPayloadSending servers, or when the queue is empty. The
    /// returned list records every server tried, with its Status.
    /// </summary>
    private async Task<(bool wasProperlySent, List<Server> servers, PayloadUploadResult result)>
        SendGatheredInfoInternalAsync(FullPayload fullPayload)
    {
        var result = (wasProperlySent: false, servers: (List<Server>)null, result: (PayloadUploadResult)null);
        // A null configuration keeps the previous value, so the first send needs a non-null one to
        // avoid null dereferences below.
        var serviceConfiguration = _serviceConfigurationManager.Get<ServiceConfiguration>();
        if (serviceConfiguration != null)
        {
            _serviceConfiguration = serviceConfiguration;
        }

        var ingestionConfiguration = _serviceConfigurationManager.Get<IngestionConfiguration>();
        if (ingestionConfiguration != null)
        {
            _ingestionConfiguration = ingestionConfiguration;
        }

        // Escribir tags

        var entryPoint = fullPayload.IngestTriggerType;
        // With null Tags, the null-conditional call skips AddRange and does not evaluate its
        // tag-creation argument either.
        fullPayload.Tags?.AddRange(_tagManager.CreateSystemUpdateTags(fullPayload, entryPoint));
        fullPayload.Tags?.AddRange(_tagManager.CreateAccountInfoTags(fullPayload));

        var deviceState = await _deviceDomainInfoManager.Parse();
        
        if(deviceState != null)
        {
            // Device-domain tags are added only when Parse returns a value. They read the header's
            // Type, so TelreVo must already be set.
            fullPayload.Tags?.AddRange(_tagManager.CreateDeviceDomainInfoTags(deviceState, entryPoint, fullPayload.TelreVo.Type));
        }

        // Enviar informes a los servidores en orden hasta que ninguno responda con error
        var servers = await _serverManager.GetServers();
        // GetServers yields a queue. Its starting size is kept so the number of servers already
        // tried is serversCount minus the remaining count.
        var serversCount = servers.Count;

        if (serversCount == 0)
        {
            _logger.LogWarning("There are no configured servers. Not sending payload.");
            return (false, null, null);
        }

        Server currentServer = null;
        result.servers = new List<Server>();

        while (servers.Count > 0)
        {
            // At the top of each pass, the previously tried server is marked failed. A success
            // breaks out of the loop first, so its true Status survives.
            if (result.servers.Count > 0)
            {
                result.servers.Last().Status = false;
            }

            // Example with three servers: the first two passes see 0 and 1 tried and proceed; the
            // third sees 2 and returns. With two servers, the empty-queue check at the bottom ends
            // the loop first.
            if (serversCount - servers.Count == MaximumNumberOfServersToRetryPayloadSending)
            {
                _logger.LogWarning($"Sending payload has been attempted with the maximum number of servers set: {MaximumNumberOfServersToRetryPayloadSending}");
                return (false, result.servers, null);
            }

            currentServer = servers.Dequeue();
            // Marked failed on entry; it becomes true only when a response has a success status
            // code.
            currentServer.Status = false;
            result.servers.Add(currentServer);
            try
            {
                _logger.LogInformation("Get http client");

                // The payload client uses the configured send timeout and passes false as the
                // first argument, unlike the log path, which passes true.
                var httpClient = await _httpClientWrapper.GetClient(false, currentServer.Address,
                    TimeSpan.FromSeconds(_ingestionConfiguration.PayloadSendTimeoutInSeconds));
                if (httpClient == null)
                {
                    _logger.LogError("HttpClient is null. Not sending payload.");
                    return (false, result.servers, null);
                }

                try
                {
                    // Reads the HTTP version properties by reflection only for logging. A missing
                    // property throws into the catch, so the send is never stopped here.
                    var httpVersion = httpClient.GetType().GetProperty("DefaultRequestVersion").GetValue(httpClient, null);
                    var httpPolicy = httpClient.GetType().GetProperty("DefaultVersionPolicy").GetValue(httpClient, null);
                    _logger.LogInformation($"Using HttpClient with HttpVersion=({httpVersion}) and VersionPolicy=({httpPolicy})");
                }
                catch
                {
                    _logger.LogInformation("Can not obtain HttpVersion and VersionPolicy values");
                }

                // Set before the URI check, so each server tried adds its own server tag to the
                // payload.
                fullPayload.TelreVo.ChosenServer = currentServer.Address;
                fullPayload.Tags?.Add(_tagManager.CreateServerTag(currentServer.Address));

                // The client's base address must be absolute with an http or https scheme;
                // otherwise the server is skipped. The continue bypasses the empty-queue check, so
                // the while condition ends the loop when nothing remains.
                var uriCreated = Uri.TryCreate(httpClient.BaseAddress.ToString(), UriKind.Absolute, out Uri serverUri);

                if (!uriCreated || (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps))
                {
                    _logger.LogError("Server Uri is not valid. Not sending payload.");
                    continue;
                }

                // Obtener IP y MAC de interfaz
                var attempts = 1;
                // The attempts counter is captured by the lambda and only feeds the log message;
                // the retry interval and attempt limit come from configuration.
                var maxAttempts = _ingestionConfiguration.MaximumNetworkResolutionRetries;
                var connectionInfo = await RetryHelper.DoAsync(async () =>
                {
                    _logger.LogInformation(
                        $"Getting IP and Physical Address for interface used to connect to server. Payload trigger is {entryPoint}. Attempt number {attempts++}");
                    return await GetIpAndMacAddressUsedToConnect(currentServer.Address);
                }, TimeSpan.FromSeconds(_ingestionConfiguration.RetryNetworkResolutionSecondsTimeout),
                    maxAttempts);

                // A server is skipped unless both IP and MAC were found, because the MAC goes into
                // the request query.
                if (string.IsNullOrEmpty(connectionInfo.ipAddressUsed) || string.IsNullOrEmpty(connectionInfo.physicalAddressUsed))
                {
                    continue;
                }

                fullPayload.TelreVo.UsedInterfaceIp = connectionInfo.ipAddressUsed;
                fullPayload.TelreVo.Uid = connectionInfo.physicalAddressUsed;

                // Reset so the send attempts are numbered from 1 again.
                attempts = 1;
                // result is replaced by the retry helper's return value. The lambda also flips
                // Status on result.servers.Last(), which is the same list carried into that value.
                result = await RetryHelper.DoAsync(async () =>
                {
                    try
                    {
                        // This copy, with every occurrence of the token replaced by stars, feeds
                        // only the trace log. The body actually posted is serialized separately
                        // below and keeps the real token.
                        var jsonPayload = JsonConvert.SerializeObject(fullPayload);
                        if (!string.IsNullOrEmpty(fullPayload.TelreVo.Token))
                        {
                            jsonPayload = jsonPayload.Replace(fullPayload.TelreVo.Token, "***");
                        }

                        // Enviar payload o informe al servidor
                        _logger.LogInformation(
                            $"Sending Payload (attempt number {attempts++}): type={fullPayload.TelreVo.Type} monitor={fullPayload.TelreVo.MonitorType} version={fullPayload.TelreVo.Version} server={fullPayload.TelreVo.ChosenServer} ip={fullPayload.TelreVo.UsedInterfaceIp}");
                        _logger.LogTrace(jsonPayload ?? "");

                        // Relative URI carrying profile id, MAC and monitor type. The MAC is in
                        // the lowercase hex form built by GetIpAndMacAddressUsedToConnect, for
                        // example "0a1b2c3d4e5f".
                        var requestUri =
                            $"{_ingestionConfiguration.Endpoint}?id={_serviceConfiguration.ProfileId}&mac={connectionInfo.physicalAddressUsed}&event={fullPayload.TelreVo.MonitorType}";
                        
                        // Indented JSON uses "\n" line breaks on macOS and Linux; they are turned
                        // into "\r\n" so the body has the same line endings as on Windows.
                        var serializedFullPayload = JsonConvert.SerializeObject(fullPayload, Formatting.Indented);
                        if (_platformManager.IsMacOs() || _platformManager.IsLinux())
                        {
                            serializedFullPayload = serializedFullPayload.Replace("\n", "\r\n");
                        }

                        // StringContent without a media type is sent as text/plain in UTF-8.
                        var sendPayloadResponse = await _httpClientWrapper.PostAsync(requestUri, new StringContent(serializedFullPayload));
                        if (sendPayloadResponse.IsSuccessStatusCode)
                        {
                            // Status is set from the HTTP status alone, before the body is parsed.
                            result.servers.Last().Status = true;
                            _logger.LogInformation($"The status code received in response is success with HttpVersion=({sendPayloadResponse.Version})");
                            var responsePayload = await sendPayloadResponse.Content.ReadAsJsonAsync<PayloadUploadResult>();

                            // A null body returns normally with wasProperlySent false, so no retry
                            // is made on this server. The outer loop moves on, and its next pass
                            // marks this server failed again.
                            if (responsePayload == null)
                            {
                                _logger.LogWarning("The object response returned by the server is invalid and therefore cannot be processed");
                                result.wasProperlySent = false;
                                return result;
                            }
                            
                            result.result = responsePayload;

                            // Dispatches on the runtime type name. Only a PayloadSuccessResult
                            // sets wasProperlySent, so error or unknown results make the outer
                            // loop try the next server.
                            switch (responsePayload.GetType().Name)
                            {
                                case nameof(PayloadSuccessResult):
                                    var payload = responsePayload as PayloadSuccessResult;

                                    _logger.LogInformation(
                                        $"Successfully sent payload to server and received response: policy={payload.AgentPolicyName} agentUpdate={payload.AgentUpdate} serverAddressUsed={currentServer.Address}");
                                    _logger.LogTrace(
                                        $"Server responded '{JsonConvert.SerializeObject(payload)}'");

                                    result.wasProperlySent = true;

                                    // Kept on the server object so a later log resend can reuse
                                    // this timestamp.
                                    currentServer.LastPayloadSentTimestamp = fullPayload.TelreVo.Timestamp;

                                    // The update-failure keys are cleared only when both are
                                    // stored, the source version is non-empty, the payload carries
                                    // an AgentUpdateResult and the header flag had a value. Both
                                    // the add value and the update function give null, so the keys
                                    // are left holding null.
                                    var updateHasFailed = _kvStore.Get("UpdateHasFailed", true);
                                    var updateSourceVersion = _kvStore.Get("UpdateSourceVersion", true);
                                    if (updateHasFailed != null && updateSourceVersion != null &&
                                        !string.IsNullOrEmpty(updateSourceVersion as string) &&
                                        fullPayload.AgentUpdateResult != null)
                                    {
                                        if (fullPayload.TelreVo.AgentUpdateFailed.HasValue)
                                        {
                                            _kvStore.AddOrUpdate("UpdateHasFailed", null, (o, o1) => { return null; });
                                            _kvStore.AddOrUpdate("UpdateSourceVersion", null, (o, o1) => { return null; });
                                        }
                                    }

                                    // Logs go out only after a success result and only when
                                    // configuration allows it. A failed upload queues the server
                                    // for retry on the next SendGatheredInfoAsync.
                                    if (_serviceConfiguration.SendLogsToServer)
                                    {
                                        var isLogSent = await SendLogsAsync(currentServer.Address,
                                            connectionInfo.physicalAddressUsed, fullPayload.TelreVo.Timestamp);
                                        if (isLogSent)
                                        {
                                            _logger.LogInformation("The sending of logs has been successful");
                                        }
                                        else
                                        {
                                            _logger.LogWarning(
                                                "The sending of logs has failed. Will send it on the next payload execution");
                                            _pendingServersToSendLogs.Add(currentServer);
                                        }
                                    }

                                    // If the payload went out without a token but the store now
                                    // holds one, the response is flagged as authenticated before
                                    // the after-send callbacks see it.
                                    if (string.IsNullOrEmpty(fullPayload.TelreVo.Token) &&
                                        !string.IsNullOrEmpty(_kvStore.Get("Token", false) as string))
                                    {
                                        payload.AgentUserAuthenticated = true;
                                    }

                                    break;
                                // Logged only; the lambda returns normally, so this server is not
                                // retried and the outer loop moves to the next one.
                                case nameof(PayloadErrorResult):
                                    var errorPayload = responsePayload as PayloadErrorResult;
                                    _logger.LogWarning(
                                        $"The result of the payload is: {errorPayload.Result}. Message: {errorPayload.Message}");
                                    break;
                                default:
                                    _logger.LogWarning(
                                        "The payload response contains success status code but the response/error is unknown");
                                    break;
                            }

                            return result;
                        }
                        _logger.LogWarning(
                            $"Failed to send payload. Server responded with: StatusCode=({sendPayloadResponse.StatusCode}) HttpVersion=({sendPayloadResponse.Version})");

                        // Non-success path. Unless the cooldown option is on and the status is in
                        // this 5xx list, the lambda falls through and returns result with
                        // wasProperlySent false, so this server gets no retry.
                        var statusCode = sendPayloadResponse.StatusCode;
                        if (_ingestionConfiguration.RetryPayloadOnOverloadedServerAfterCooldown &&
                            (statusCode == HttpStatusCode.InternalServerError ||
                             statusCode == HttpStatusCode.NotImplemented ||
                             statusCode == HttpStatusCode.BadGateway ||
                             statusCode == HttpStatusCode.ServiceUnavailable ||
                             statusCode == HttpStatusCode.GatewayTimeout ||
                             statusCode == HttpStatusCode.HttpVersionNotSupported ||
                             statusCode == HttpStatusCode.VariantAlsoNegotiates ||
                             statusCode == HttpStatusCode.InsufficientStorage ||
                             statusCode == HttpStatusCode.LoopDetected ||
                             statusCode == HttpStatusCode.NotExtended ||
                             statusCode == HttpStatusCode.NetworkAuthenticationRequired))
                        {
                            // Waits a random 10 to 20 minutes, then throws. The throw is caught by
                            // the catch just below, logged as an error and rethrown to the retry
                            // helper, which can then try again.
                            var minutesToRetry = CryptographyHelper.GetRandomInt(10, 20);
                            _logger.LogWarning($"The server is not able to return a valid response. It is probably overloaded (5xx status code). Waiting {minutesToRetry} minutes before retry again.");
                            await Task.Delay(TimeSpan.FromMinutes(minutesToRetry));
                            throw new HttpRequestException(
                                "The server was not able to return a valid response. It was probably overloaded (5xx status code).");
                        }
                    }
                    catch (Exception innerException)
                    {
                        // Classifies the failure by message text only to choose a log message;
                        // every exception is rethrown to the retry helper.
                        if (!string.IsNullOrEmpty(innerException.Message))
                        {
                            if (innerException.Message.Equals(CertificateVerificationFailExceptionMessage))
                            {
                                _logger.LogWarning(
                                    $"It was not possible to send the payload because it seems that a secure connection with the server cannot be established. Check that the server has a valid certificate. Server domain/ip: {currentServer.Address}");
                                _logger.LogWarning($"Exception message: {innerException.Message}");
                                _logger.LogWarning(innerException.InnerException == null
                                    ? "Inner Exception is null"
                                    : $"Inner Exception message: {innerException.InnerException.Message}");
                            }
                            else if (innerException.Message.Contains(ServerTimeoutExceptionMessage))
                            {
                                if (!string.IsNullOrEmpty(_ingestionConfiguration.ProxyUrl)
                                    && !string.IsNullOrEmpty(_ingestionConfiguration.ProxyUsername)
                                    && !string.IsNullOrEmpty(_ingestionConfiguration.ProxyPassword))
                                {
                                    _logger.LogWarning(
                                        $"Unable to reach the server, the data specified for proxy use is probably invalid. Server domain/ip: {currentServer.Address}. Proxy URL: {_ingestionConfiguration.ProxyUrl}");
                                }
                                else
                                {
                                    _logger.LogWarning(
                                        $"Server unreachable due to a timeout exception. Server domain/ip: {currentServer.Address}");
                                }
                            }
                            else if (innerException.Message.Contains(ServiceUnavailableExceptionMessage))
                            {
                                _logger.LogWarning(
                                    $"Connection to server seems to be enabled, but payload cannot be sent. Check if the httpd service of the core server is enabled. Server domain/ip: {currentServer.Address}");
                            }
                            else
                            {
                                _logger.LogExceptionAsError(innerException);
                            }
                        }

                        // An exception that escapes the retry helper reaches the outer catch,
                        // which logs it and pauses before the next server.
                        throw;
                    }

                    return result;
                }, TimeSpan.FromSeconds(_ingestionConfiguration.RetryIntervalSecondsTimeout),
                    _ingestionConfiguration.MaximumFailedPayloadRetries);

                if (result.wasProperlySent)
                {
                    break;
                }
            }
            catch (Exception exception)
            {
                // Three-second pause before the loop tries the next server.
                _logger.LogExceptionAsError(exception);
                await Task.Delay(TimeSpan.FromSeconds(3));
            }

            // Ends the loop after the last server. The partial result keeps the tried servers and
            // any parsed response.
            if (servers.Count == 0)
            {
                _logger.LogWarning("There are no more servers to send payload.");
                break;
            }
        }

        // The servers list holds every server tried in order. The result field keeps the last
        // parsed response, even when it was not a success.
        return result;
    }

    /// <summary>
    /// Returns the filepath of UI application log
    /// </summary>
    private string GetUiLogFilePath()
    {
        // The UI log sits under the same base directory as the service log, with a fixed file
        // name.
        return Path.Combine(GetBaseLogsPath(), "TelreVo UI Console", "Logs", "TelviVia.Agent.UI.log");
    }

    /// <summary>
    /// Returns the filepath of background service log
    /// </summary>
    private string GetServiceLogFilePath()
    {
        // The file name depends on the platform; Windows is used when neither macOS nor Linux is
        // detected.
        var baseLogsPath = Path.Combine(GetBaseLogsPath(), "TelreVoService", "Logs");

        if (_platformManager.IsMacOs())
        {
            return Path.Combine(baseLogsPath, "TelviVia.Agent.Service.Osx.log");
        }
        
        if (_platformManager.IsLinux())
        {
            return Path.Combine(baseLogsPath, "TelviVia.Agent.Service.Linux.log");
        }

        return Path.Combine(baseLogsPath, "TelviVia.Agent.Service.Windows.log");
    }

    /// <summary>
    /// Returns the path containing the application logs
    /// </summary>
    private string GetBaseLogsPath()
    {
        // On macOS this resolves under /Library/Logs, on Linux under /var/log, otherwise under the
        // common application data folder.
        var directoryName = Path.Combine("TelviVia", "TelreVo Agent");

        if (_platformManager.IsMacOs())
        {
            return Path.Combine("/", "Library", "Logs", directoryName);
        }
        
        if (_platformManager.IsLinux())
        {
            return Path.Combine("/", "var", "log", directoryName);
        }
        
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), directoryName);
    }

    /// <summary>
    /// Sends the UI and background service logs to core server
    /// </summary>
    /// <param name="macAddressUsedToConnect">MAC address used for server connection</param>
    private async Task<bool> SendLogsAsync(string serverAddress, string macAddressUsedToConnect = null,
        string payloadTimestamp = null)
    {
        // Returns false on every failure path; exceptions are logged here and never reach the
        // caller.
        var result = false;
        _logger.LogInformation($"Sending logs to server {serverAddress}");

        try
        {
            // The internal sender passes the MAC it already resolved. Resends from
            // SendGatheredInfoAsync pass none, so it is resolved here, and the IP is used only to
            // check that resolution worked.
            if (string.IsNullOrEmpty(macAddressUsedToConnect))
            {
                _logger.LogInformation("Getting IP and Physical Address for interface used to connect to server");
                var connectionInfo = await GetIpAndMacAddressUsedToConnect(serverAddress);
                var ipAddressUsedToConnect = connectionInfo.ipAddressUsed;
                macAddressUsedToConnect = connectionInfo.physicalAddressUsed;
                if (string.IsNullOrEmpty(ipAddressUsedToConnect) || string.IsNullOrEmpty(macAddressUsedToConnect))
                {
                    return false;
                }
            }
            result = await RetryHelper.DoAsync(async () =>
            {
                List<string> daemonLogs = new List<string>();
                List<string> uiLogs = new List<string>();

                var serviceLogPath = GetServiceLogFilePath();
                if (File.Exists(serviceLogPath))
                {
                    // FileShare.ReadWrite lets the file be read while the logger still has it open
                    // for writing.
                    await using var fs = new FileStream(serviceLogPath, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite);
                    using var sr = new StreamReader(fs, Encoding.Default);
                    // The buffer is sized by byte length. Multi-byte characters decode into fewer
                    // chars, leaving trailing '\0' slots that are stripped below.
                    var buffer = new char[sr.BaseStream.Length];
                    await sr.ReadAsync(buffer, 0, (int)sr.BaseStream.Length);
                    var content = new string(buffer);

                    // Remove null endings due to buffer longer the actual content
                    if (content.Contains("\0"))
                    {
                        content = content.Replace("\0", string.Empty);
                    }

                    daemonLogs = content.Split("\n").ToList();
                    // We want to send the las 200 lines of logs
                    if (daemonLogs.Count > 200)
                    {
                        daemonLogs.RemoveRange(0, daemonLogs.Count - 200);
                    }
                }

                // The UI log gets the same read, trim and 200-line cut as the service log.
                var uiLogPath = GetUiLogFilePath();
                if (File.Exists(uiLogPath))
                {
                    await using var fs = new FileStream(uiLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs, Encoding.Default);
                    var buffer = new char[sr.BaseStream.Length];
                    await sr.ReadAsync(buffer, 0, (int)sr.BaseStream.Length);
                    var content = new string(buffer);

                    // Remove null endings due to buffer longer the actual content
                    if (content.Contains("\0"))
                    {
                        content = content.Replace("\0", string.Empty);
                    }

                    uiLogs = content.Split("\n").ToList();
                    // We want to send the las 200 lines of logs
                    if (uiLogs.Count > 200)
                    {
                        uiLogs.RemoveRange(0, uiLogs.Count - 200);
                    }
                }

                // A missing log file leaves its list empty, so the post still goes out with no
                // lines for that file.
                var logsPayload = new PayloadLogs
                {
                    Uid = macAddressUsedToConnect,
                    Timestamp = payloadTimestamp,
                    Action = "LOGS",
                    Daemon = daemonLogs,
                    Taskbar = uiLogs
                };

                // Enviar payload o informe al servidor
                var response = await _httpClientWrapper.PostAsJsonAsync(_ingestionConfiguration.Endpoint, logsPayload);

                // A non-success status returns false rather than throwing.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogError("Error on SendLogsAsync. Response status code is not success");
                    return false;
                }

                _logger.LogDebug("Sent Daemon and UI logs to server and received response");
                return true;
            }, TimeSpan.FromSeconds(_ingestionConfiguration.RetryIntervalSecondsTimeout),
                _ingestionConfiguration.MaximumFailedPayloadRetries);
        }
        catch (AggregateException aggregateException)
        {
            // Each inner exception is logged with its attempt number; result stays false.
            var attempt = 1;
            foreach (var exception in aggregateException.InnerExceptions)
            {
                _logger.LogError($"Attempt {attempt++}: {exception}");
            }
        }
        catch (Exception exception)
        {
            _logger.LogException(exception);
        }

        return result;
    }

    /// <summary>
    /// Resolves the interface used to reach the server, with a 30-second limit. Returns a pair of
    /// nulls when no interface, no usable address or no MAC is found.
    /// </summary>
    private async Task<(string ipAddressUsed, string physicalAddressUsed)> GetIpAndMacAddressUsedToConnect(
        string serverAddress)
    {
        var result = (ipAddressUsed: null as string, physicalAddressUsed: null as string);

        // Resolve interface to connect
        NetworkInterface networkInterfaceToConnect =
            await _networkHelper.GetInterfaceUsedToConnectTo(serverAddress, TimeSpan.FromSeconds(30));
        if (networkInterfaceToConnect != null)
        {
            // Sorting by AddressFamily puts InterNetwork (2) before InterNetworkV6 (23), so an
            // IPv4 address is picked when the interface has one.
            var ipv4 = networkInterfaceToConnect.GetIPProperties()
                .UnicastAddresses
                .OrderBy(x => x.Address.AddressFamily)
                .First()
                .Address;
            // An address equal to IPAddress.None is treated as unresolved, and the pair of nulls
            // is returned.
            if (ipv4 == IPAddress.None)
            {
                _logger.LogWarning($"Cannot resolve hostname or ip. Server: {serverAddress}. If hostname is valid, then internet connection is lost.");
                return result;
            }

            result.ipAddressUsed = ipv4.ToString();

            // BitConverter gives "0A-1B-2C"; removing dashes and lowercasing yields "0a1b2c". An
            // interface with no physical address gives an empty string and the warning below.
            var macAddressUsed = BitConverter
                .ToString(networkInterfaceToConnect.GetPhysicalAddress()
                    .GetAddressBytes())
                .Replace("-", string.Empty)
                .ToLower();

            if (string.IsNullOrEmpty(macAddressUsed))
            {
                _logger.LogWarning(
                    "Failed to get the MAC address of the interface used to connect to the server. Without this data the payload should not be sent, since server needs a valid MAC value.");
                return result;
            }

            result.physicalAddressUsed = macAddressUsed;
        }

        return result;
    }

    /// <summary>
    /// Called by the renewal service when a renewal ends. It cancels the token so any polling wait
    /// stops; errors such as a disposed source are logged.
    /// </summary>
    private void NetworkRenewalTerminationCallback()
    {
        try
        {
            _logger.LogInformation("Cancelling network renewal waiting task");

            _networkRenewalTerminationTokenSource.Cancel();
        }
        catch (Exception e)
        {
            _logger.LogException(e);
        }
    }

    /// <summary>
    /// Polls every five seconds while a renewal is active. Cancellation of the token breaks out at
    /// once; any other exception is logged and polling continues.
    /// </summary>
    private async Task WaitUntilRenewalProcessTerminates()
    {
        while (_networkRenewalService.IsRenewalProcessActive())
        {
            _logger.LogInformation("A network renewal process is active. Waiting to it's termination before sending payload.");

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(IntervalBetweenNetworkRenewalStatusCheckInSeconds), _networkRenewalTerminationTokenSource.Token);
            }
            catch (TaskCanceledException)
            {
                _logger.LogInformation("Network renewal process has terminated. Payload can now be sent.");
                break;
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }
    }
}
