/*
 * Adds Windows Update state to an outgoing payload, using the registry, the wuauserv service, HTTP
 * probes of the update servers and the Windows Update Agent COM objects. The constructor registers
 * a callback with the ingestion processor, so each payload goes through
 * AddSystemUpdatesInfoToPayload before it is sent. That method checks the configuration and the
 * payload type, then calls GetSystemUpdatesInfo. GetSystemUpdatesInfo runs
 * GetSystemUpdatesInfoDotNet on a worker task with a timeout and marks updates that have no KB ID
 * as drivers. Collection failures come back as PendingUpdate entries that carry ErrorMessage, and
 * the payload step turns these into a single error record.
 */
using System;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TelviVia.Agent.Core.Configuration;
using TelviVia.Agent.Core.Configuration.Models;
using TelviVia.Agent.Core.Ingest;
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using TelviVia.Agent.Core.Services.SystemUpdates;
using TelviVia.Agent.Scripts;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Threading;

namespace TelviVia.Agent.Common.Windows
{
    /// <summary>
    /// Keeps the last-read SystemUpdatesConfiguration in a field, which
    /// AddSystemUpdatesInfoToPayload refreshes and GetSystemUpdatesInfo reads for its timeout.
    /// </summary>
    public class WindowsSystemUpdatesManager : SystemUpdatesManagerBase
    {
        /// <summary>
        /// Seconds added to the configured script timeout, so the worker gets extra time before
        /// GetSystemUpdatesInfo gives up on it.
        /// </summary>
        private const int ScriptExecutorGracePeriodInSeconds = 10;
        private readonly ILogger<WindowsSystemUpdatesManager> _logger;
        private readonly IServiceConfigurationManager _serviceConfigurationManager;
        /// <summary>
        /// Not readonly, because each AddSystemUpdatesInfoToPayload call replaces it with the
        /// current configuration before any other step reads it.
        /// </summary>
        private SystemUpdatesConfiguration _systemUpdatesConfiguration;

        public WindowsSystemUpdatesManager(
            ILogger<WindowsSystemUpdatesManager> logger, IScriptExecutor scriptExecutor, IServiceConfigurationManager serviceConfigurationManager, IIngestionProcessor ingestionProcessor)
        {
            _logger = logger;

            // Read once here so the field is not null before the first refresh in
            // AddSystemUpdatesInfoToPayload.
            _systemUpdatesConfiguration = serviceConfigurationManager.Get<SystemUpdatesConfiguration>();

            _serviceConfigurationManager = serviceConfigurationManager;

            // Hooks BeforeSendingPayloadCallback into the ingestion pipeline, so system update
            // data is gathered on every payload send. The second callback slot is passed as null.
            ingestionProcessor.ConfigureCallbacks(BeforeSendingPayloadCallback, null);
        }

        /// <summary>
        /// Returns false when nothing is written, which happens when the feature is disabled,
        /// TelreVo is missing, the type and processor do not qualify, or collection fails or times
        /// out. Otherwise fills the update fields of the payload and returns true.
        /// </summary>
        public override async Task<bool> AddSystemUpdatesInfoToPayload(FullPayload fullPayload, AvailableProcessorEnum availableProcessor)
        {
            // Re-reads the configuration on each call so that the Enabled flag and the timeout
            // used by GetSystemUpdatesInfo follow configuration changes.
            _systemUpdatesConfiguration = _serviceConfigurationManager.Get<SystemUpdatesConfiguration>();

            _logger.LogDebug("Checking if system updates are enabled: {Enabled}", _systemUpdatesConfiguration.Enabled);

            if (!_systemUpdatesConfiguration.Enabled)
            {
                return false;
            }

            if (fullPayload.TelreVo == null)
            {
                _logger.LogDebug("TelreVo property is null in FullPayload.");
                return false;
            }

            _logger.LogDebug("Checking payload type and processor: Type={Type}, Processor={Processor}", fullPayload.TelreVo.Type, availableProcessor);

            // The check fails only when the type is not "soluble" and the processor is also
            // outside the listed set. For example, type "other" with Powershell passes, and type
            // "soluble" passes with any processor.
            if (
                fullPayload.TelreVo.Type != "soluble" &&
                availableProcessor != AvailableProcessorEnum.PowerShellBackgroundAsSystem &&
                availableProcessor != AvailableProcessorEnum.PowerShellBackgroundAsUser &&
                availableProcessor != AvailableProcessorEnum.Macos &&
                availableProcessor != AvailableProcessorEnum.Powershell &&
                availableProcessor != AvailableProcessorEnum.GpoGeneration
            )
            {
                _logger.LogDebug("Payload type or processor not valid for system updates.");
                return false;
            }

            _logger.LogDebug("Getting system updates info...");
            var systemUpdates = await GetSystemUpdatesInfo();

            // Null means GetSystemUpdatesInfo timed out or threw. In that case the payload keeps
            // whatever update fields it already had.
            if (systemUpdates == null)
            {
                _logger.LogError("System Updates Script Response is null");
                return false;
            }

            _logger.LogDebug("Assigning system updates info to payload.");
            fullPayload.TelreVo.SystemUpdatesActive = systemUpdates.WindowsUpdatesActive;
            fullPayload.TelreVo.SystemBuildNumber = systemUpdates.BuildNumber;

            // SystemUpdatesActive comes from WindowsUpdatesActive. The true branch fills both
            // lists, and the false branch clears them.
            if (fullPayload.TelreVo.SystemUpdatesActive == true)
            {
                // The installed list is created fresh before the null checks, so an early return
                // still leaves an empty list rather than stale entries.
                fullPayload.InstalledSystemUpdates = new List<PayloadInstalledSystemUpdate>();

                if (systemUpdates.PendingUpdates == null || systemUpdates.InstalledUpdates == null)
                {
                    _logger.LogDebug("No pending or installed updates found.");
                    return true;
                }

                // A clean result, meaning no pending entry has an ErrorMessage, is copied item by
                // item. Otherwise the whole pending list is replaced by one error record.
                if (systemUpdates.PendingUpdates.All(x => string.IsNullOrEmpty(x.ErrorMessage)))
                {
                    _logger.LogDebug("No errors in pending updates. Processing updates...");
                    // SystemUpdated is true when every pending update is a driver, or when the
                    // list is empty. For example, two pending items with empty KB IDs were marked
                    // Driver in GetSystemUpdatesInfo, so the result is true. One item with a KB ID
                    // makes it false.
                    fullPayload.TelreVo.SystemUpdated = systemUpdates.PendingUpdates.All(x => x.Driver) || systemUpdates.PendingUpdates.Count == 0;
                    fullPayload.PendingSystemUpdates = new List<IPendingSystemUpdate>();

                    foreach (var pendingUpdate in systemUpdates.PendingUpdates)
                    {
                        var kbArticleIds = pendingUpdate.KBArticleIDs;
                        // Keeps the KB string only if it contains at least one digit. "5034441" is
                        // kept, while null, "" or a string with no digits becomes "".
                        var kbVerifiedIds = Regex.IsMatch(kbArticleIds ?? "", @"\d+") ? kbArticleIds : "";

                        fullPayload.PendingSystemUpdates.Add(
                            new PayloadPendingSystemUpdate()
                            {
                                KBArticleID = kbVerifiedIds,
                                Title = pendingUpdate.Title,
                                MsrcSeverity = pendingUpdate.MsrcSeverity?.ToUpper(),
                                DaysPending = pendingUpdate.DaysPending,
                                Driver = pendingUpdate.Driver
                            });
                    }
                }
                else
                {
                    _logger.LogDebug("Errors found in pending updates. SystemUpdated set to null.");
                    fullPayload.TelreVo.SystemUpdated = null;
                    // The error record carries only the first non-empty error message. Any other
                    // pending entries are dropped.
                    var errorMessage = systemUpdates.PendingUpdates.FirstOrDefault(x => !string.IsNullOrEmpty(x.ErrorMessage))?.ErrorMessage;
                    fullPayload.PendingSystemUpdates = new List<IPendingSystemUpdate>
                    {
                        new PayloadPendingSystemUpdateError()
                        {
                            ErrorMessage = errorMessage
                        }
                    };
                }

                // Installed updates are copied in both the clean and the error case, so a failed
                // pending search still reports history.
                foreach (var installedUpdate in systemUpdates.InstalledUpdates)
                {
                    fullPayload.InstalledSystemUpdates.Add(
                        new PayloadInstalledSystemUpdate()
                        {
                            UpdateID = installedUpdate.UpdateID,
                            Title = installedUpdate.Title,
                            Description = installedUpdate.Description,
                            Date = installedUpdate.Date,
                            ClientApplicationID = installedUpdate.ClientApplicationID,
                        });
                }
            }
            else if (fullPayload.TelreVo.SystemUpdatesActive == false)
            {
                _logger.LogDebug("System updates are not active. Clearing update lists.");
                fullPayload.TelreVo.SystemUpdated = null; // time to purge!
                fullPayload.PendingSystemUpdates = null;
                fullPayload.InstalledSystemUpdates = null;
            }

            _logger.LogDebug("System updates info added to payload successfully.");
            return true;
        }

        /// <summary>
        /// Runs inside the ingestion pipeline. It brackets the gathering with the OnGatherStart and
        /// OnGatherEnd hooks when they are set, and it passes the payload's own IngestTriggerType
        /// as the processor. The boolean result is ignored.
        /// </summary>
        private async Task BeforeSendingPayloadCallback(FullPayload fullPayload)
        {
            OnGatherStart?.Invoke();
            _logger.LogInformation("Gathering system updates information");

            await AddSystemUpdatesInfoToPayload(fullPayload, fullPayload.IngestTriggerType);
            OnGatherEnd?.Invoke();
        }
        
        /// <summary>
        /// Obtains all the info required to construct the SystemUpdates payload.
        /// Contains another function to manage timeouts
        /// </summary>
        /// <returns>An instance of SystemUpdatesScriptResponse</returns>
        private async Task<SystemUpdatesScriptResponse> GetSystemUpdatesInfo()
        {
            // With a configured 60 seconds, the wait is 60 + 10 = 70 seconds.
            var timeoutSeconds = _systemUpdatesConfiguration.ScriptExecutorTimeoutInSeconds + ScriptExecutorGracePeriodInSeconds;
            _logger.LogDebug("Starting GetSystemUpdatesInfo with timeout {Timeout}s", timeoutSeconds);

            try
            {
                // The worker receives its own configuration snapshot, so its URL probe timeout
                // comes from a fresh read.
                var config = _serviceConfigurationManager.Get<SystemUpdatesConfiguration>();
                _logger.LogDebug("Launching GetSystemUpdatesInfoDotNet in a separate task.");
                var task = Task.Run(() => GetSystemUpdatesInfoDotNet(config));

                // WhenAny races the worker against a delay. If the delay wins, null is returned
                // and the worker's later result is never read.
                if (await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) == task)
                {
                    // The task has already completed here, so Result does not block. A faulted
                    // worker throws at this point and lands in the catch below, which returns
                    // null.
                    var result = task.Result;
                    _logger.LogDebug("GetSystemUpdatesInfoDotNet completed successfully.");
                    if (result?.PendingUpdates != null)
                    {
                        if (result.PendingUpdates.Any(x => !string.IsNullOrEmpty(x.ErrorMessage)))
                        {
                            // Logs the first pending entry's error and its recorded server list,
                            // which explains unreachable-server failures.
                            var error = result.PendingUpdates.First();
                            _logger.LogError("The process of collecting pending updates has failed due to the following error: {Error}", error.ErrorMessage);

                            if (!string.IsNullOrEmpty(error.UpdateServers))
                            {
                                _logger.LogError("It is not possible to access the Windows update servers. The servers configured on the computer are: {Servers}", error.UpdateServers);
                            }
                        }
                        else
                        {
                            _logger.LogDebug("No error messages in pending updates. Marking driver updates if needed.");
                            // Only done when there are no errors. Any pending update without KB
                            // article IDs is treated as a driver, which feeds the SystemUpdated
                            // rule in AddSystemUpdatesInfoToPayload.
                            foreach (var pendingUpdate in result.PendingUpdates.Where(pendingUpdate => string.IsNullOrEmpty(pendingUpdate.KBArticleIDs)))
                            {
                                pendingUpdate.Driver = true;
                            }
                        }
                    }
                    _logger.LogDebug("Returning system updates script response.");
                    return result;
                }
                else
                {
                    _logger.LogError("System update cancelled due to timeout: {Timeout}", timeoutSeconds);
                    return null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception in GetSystemUpdates with timeout");
                return null;
            }
        }

        /// <summary>
        /// Contains all the business logic needed to extract the SystemUpdates required information.
        /// </summary>
        /// <returns>An instance of SystemUpdatesScriptResponse</returns>
        private SystemUpdatesScriptResponse GetSystemUpdatesInfoDotNet(SystemUpdatesConfiguration config)
        {
            _logger.LogDebug("Starting GetSystemUpdatesInfoDotNet.");

            string buildNumber = "";
            string ubr = "0";
            string buildString = "";
            var pendingUpdates = new List<PendingUpdate>();
            var installedUpdates = new List<InstalledUpdate>();
            // -1 means the start type could not be read. Only 4 is treated as disabled below, so
            // -1 continues as if the service were enabled.
            int startType = -1;

            try
            {
                // 1. Get service start type from registry HKLM:\SYSTEM\CurrentControlSet\Services\wuauserv
                try
                {
                    _logger.LogDebug("Getting service start type from registry for wuauserv.");
                    startType = GetServiceStartTypeFromRegistry("wuauserv");
                    _logger.LogDebug("Service start type: {StartType}", startType);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error reading service start type: {Error}", ex.Message);
                    startType = -1;
                }

                // 2. Get build number and UBR from registry HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion
                try
                {
                    _logger.LogDebug("Reading build number and UBR from registry.");
                    using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", writable: false))
                    {
                        if (key != null)
                        {
                            // CurrentBuildNumber, if not, CurrentBuild
                            buildNumber = key.GetValue("CurrentBuildNumber")?.ToString() ?? key.GetValue("CurrentBuild")?.ToString() ?? "";
                            ubr = key.GetValue("UBR")?.ToString() ?? "0";
                        }
                    }
                    _logger.LogDebug("Build number: {BuildNumber}, UBR: {UBR}", buildNumber, ubr);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error reading build number from registry: {Error}", ex.Message);
                    buildNumber = "";
                    ubr = "0";
                }
                // For example, build "19045" with UBR "3570" gives "19045.3570". A failed read
                // gives "" + "." + "0", which is ".0".
                buildString = buildNumber + "." + ubr;

                // If disabled return everything empty
                if (startType == 4)
                {
                    _logger.LogDebug("wuauserv is disabled. Returning empty updates.");
                    return new SystemUpdatesScriptResponse
                    {
                        WindowsUpdatesActive = false,
                        PendingUpdatesNumber = 0,
                        BuildNumber = buildString,
                        PendingUpdates = pendingUpdates,
                        InstalledUpdates = installedUpdates
                    };
                }

                // 3. Start service if not running
                try
                {
                    _logger.LogDebug("Ensuring wuauserv service is running.");
                    // Starting the service comes before any COM use. If it fails, the response is
                    // marked inactive, so the payload is cleared and the error only reaches the
                    // log.
                    StartService("wuauserv");
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error starting wuauserv: {Error}", ex.Message);
                    pendingUpdates.Add(new PendingUpdate { ErrorMessage = "Unable to start wuauserv: " + ex.Message });
                    return new SystemUpdatesScriptResponse
                    {
                        WindowsUpdatesActive = false,
                        PendingUpdatesNumber = 0,
                        BuildNumber = buildString,
                        PendingUpdates = pendingUpdates,
                        InstalledUpdates = installedUpdates
                    };
                }

                // 4. Config for timeouts
                var serviceTimeout = config.WindowsUpdateServersRequestTimeoutInSeconds;

                // 5. Get Service URLs from registry
                var windowsServiceUrls = new List<string>();
                bool hasValidServiceUrls = false;

                try
                {
                    _logger.LogDebug("Getting Windows Update service URLs.");
                    windowsServiceUrls = GetWindowsUpdateServiceUrls();

                    _logger.LogDebug("Validating Windows Update service URLs.");
                    hasValidServiceUrls = ValidateWindowsUpdateServiceUrls(windowsServiceUrls, serviceTimeout);

                    _logger.LogDebug("Service URLs valid: {IsValid}", hasValidServiceUrls);

                    // When no server responds, an error entry is queued and the pending search is
                    // skipped below. Installed history is still collected.
                    if (!hasValidServiceUrls)
                    {
                        _logger.LogWarning("Unable to connect to Windows update servers: Unreachable");
                        pendingUpdates.Add(new PendingUpdate { ErrorMessage = "Unable to connect to Windows update servers: Unreachable", UpdateServers = string.Join(" ", windowsServiceUrls) });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error validating Windows Update service URLs: {Error}", ex.Message);
                    pendingUpdates.Add(new PendingUpdate { ErrorMessage = "Unable to connect to Windows update servers: " + ex.Message, UpdateServers = string.Join(" ", windowsServiceUrls) });
                    // An exception while listing or probing servers ends collection early. The
                    // response is still active, holds only the error entry and has no installed
                    // updates.
                    return new SystemUpdatesScriptResponse
                    {
                        WindowsUpdatesActive = true,
                        PendingUpdatesNumber = pendingUpdates.Count,
                        BuildNumber = buildString,
                        PendingUpdates = pendingUpdates,
                        InstalledUpdates = installedUpdates
                    };
                }

                // 6. Check pending updates
                try
                {
                    // Skipped when the servers were unreachable, so an unreachable-server error is
                    // not followed by a slow COM search.
                    if (hasValidServiceUrls)
                    {
                        _logger.LogDebug("Getting pending updates.");
                        foreach (var update in GetPendingUpdates())
                        {
                            pendingUpdates.Add(new PendingUpdate
                            {
                                Title = update.Title,
                                KBArticleIDs = string.Join(", ", ToStringArray(update.KBArticleIDs)),
                                MsrcSeverity = update.MsrcSeverity,
                                DaysPending = (int)Math.Floor((DateTime.Now - update.LastDeploymentChangeTime).TotalDays)
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error getting pending updates: {Error}", ex.Message);
                    // A failed search adds an error entry. Any updates already added before the
                    // failure stay in the list alongside it.
                    pendingUpdates.Add(new PendingUpdate { ErrorMessage = "Unable to get pending updates: " + ex.Message });
                }

                // 7. Installed Updates
                try
                {
                    _logger.LogDebug("Getting installed updates.");
                    // Entries are added one at a time, so a failure partway through leaves the
                    // entries gathered so far in the list.
                    foreach (var calculatedUpdate in GetInstalledUpdates())
                    {
                        installedUpdates.Add(calculatedUpdate);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error getting installed updates: {Error}", ex.Message);
                }

                _logger.LogDebug("Returning SystemUpdatesScriptResponse with {PendingCount} pending and {InstalledCount} installed updates.", pendingUpdates.Count, installedUpdates.Count);
                return new SystemUpdatesScriptResponse
                {
                    WindowsUpdatesActive = true,
                    PendingUpdatesNumber = pendingUpdates.Count,
                    BuildNumber = buildString,
                    PendingUpdates = pendingUpdates,
                    InstalledUpdates = installedUpdates
                };
            }
            catch (Exception ex)
            {
                _logger.LogError("Critical error in GetSystemUpdatesInfoDotNet: {Error}", ex.Message);
                pendingUpdates.Add(new PendingUpdate { ErrorMessage = "Critical error: " + ex.Message });
                return new SystemUpdatesScriptResponse
                {
                    WindowsUpdatesActive = false,
                    PendingUpdatesNumber = 0,
                    BuildNumber = buildString,
                    PendingUpdates = pendingUpdates,
                    InstalledUpdates = installedUpdates
                };
            }
        }

        /// <summary>
        /// Reads the numeric Start value from the service's registry key. Returns -1 when the key
        /// or value is missing or does not parse as an integer.
        /// </summary>
        private int GetServiceStartTypeFromRegistry(string serviceName)
        {
            int startType = -1;
            string keyPath = $@"SYSTEM\CurrentControlSet\Services\{serviceName}";
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath, writable: false))
            {
                if (key != null)
                {
                    var startObj = key.GetValue("Start");
                    if (startObj != null && int.TryParse(startObj.ToString(), out int parsedStart))
                    {
                        startType = parsedStart;
                    }
                }
            }
            return startType;
        }

        /// <summary>
        /// Sends a HEAD request to each URL in order and returns true at the first server that
        /// answers. The timeout applies to each request, so three unreachable URLs at 10 seconds
        /// each can take about 30 seconds. An empty list returns false.
        /// </summary>
        private bool ValidateWindowsUpdateServiceUrls(IEnumerable<string> serviceUrls, int timeoutSeconds)
        {
            // Timeout per request
            using (var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            })
            {
                foreach (var url in serviceUrls)
                {
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Head, url);
                        var response = client.Send(request);
                        int status = (int)response.StatusCode;

                        // Any status from 200 to 499 counts as reachable, because the server
                        // answered at all. For example, 404 returns true, while 503 moves on to
                        // the next URL.
                        if (status >= 200 && status < 500)
                        {
                            return true;
                        }
                    }
                    catch (HttpRequestException ex)
                    {
                        // A failed request that still carries a status below 500 also proves the
                        // server is reachable.
                        if (ex.StatusCode.HasValue && (int)ex.StatusCode.Value < 500)
                        {
                            return true;
                        }

                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Flattens a COM collection into strings. It first tries enumeration. If the value is not
        /// enumerable, the null cast makes foreach throw, and the code then tries Count with
        /// Item(i). If that also fails, the whole value is converted as a single element. Null
        /// gives an empty array.
        /// </summary>
        private static string[] ToStringArray(dynamic comArray)
        {
            var result = new List<string>();

            if (comArray != null)
            {
                try
                {
                    foreach (var item in comArray as System.Collections.IEnumerable)
                    {
                        result.Add(Convert.ToString(item));
                    }
                }
                catch
                {
                    // If it's not IEnumerable, try indexed access
                    try
                    {
                        int count = comArray.Count;
                        for (int i = 0; i < count; i++)
                        {
                            result.Add(Convert.ToString(comArray.Item(i)));
                        }
                    }
                    catch
                    {
                        //fallback: convert the single element
                        result.Add(Convert.ToString(comArray));
                    }
                }
            }

            return result.ToArray();
        }

        private object GetRegistryValue(string key, string value)
        {
            // Returns null when the key does not exist, and otherwise returns the raw value or
            // null when it is absent.
            using (var regKey = Registry.LocalMachine.OpenSubKey(key))
            {
                return regKey?.GetValue(value);
            }
        }

        /// <summary>
        /// Does nothing if the service is already running. Otherwise it starts the service and
        /// waits up to 30 seconds; if the service does not reach Running in time, WaitForStatus
        /// throws, which the caller records as a start failure.
        /// </summary>
        private void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
            }
        }

        /// <summary>
        /// Uses the Windows Update Agent session to search for updates that are neither hidden nor
        /// installed. Throws COMException when the ProgID is not registered, which the caller turns
        /// into an error entry.
        /// </summary>
        private dynamic GetPendingUpdates()
        {
            var updateSessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", throwOnError: false);
            if (updateSessionType == null)
                throw new System.Runtime.InteropServices.COMException("Microsoft.Update.Session COM object not found.");

            dynamic updateSession = Activator.CreateInstance(updateSessionType);
            dynamic updateSearcher = updateSession.CreateUpdateSearcher();
            dynamic searchResult = updateSearcher.Search("IsHidden=0 and IsInstalled=0");

            return searchResult.Updates;
        }

        /// <summary>
        /// Reads the full update history, from index 0 to the total history count. It returns an
        /// empty list when the COM type is unavailable and keeps only entries whose HResult is 0.
        /// </summary>
        private List<InstalledUpdate> GetInstalledUpdates()
        {
            var installedUpdates = new List<InstalledUpdate>();
            var updateSessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", throwOnError: false);
            if (updateSessionType == null)
                return installedUpdates;

            dynamic updateSession = Activator.CreateInstance(updateSessionType);
            dynamic updateSearcher = updateSession.CreateUpdateSearcher();
            int totalHistoryCount = updateSearcher.GetTotalHistoryCount();
            dynamic historyResult = updateSearcher.QueryHistory(0, totalHistoryCount);

            foreach (dynamic update in historyResult)
            {
                //not successfully installed updates
                if (update.HResult != 0)
                {
                    continue;
                }

                installedUpdates.Add(new InstalledUpdate
                {
                    UpdateID = update.UpdateIdentity.UpdateID,
                    Title = update.Title,
                    Description = update.Description,
                    Date = ((DateTime)update.Date).ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture),
                    ClientApplicationID = update.ClientApplicationID
                });
            }

            return installedUpdates;
        }

        /// <summary>
        /// Lists the service URLs of update services that are registered with Automatic Updates and
        /// offer Windows updates. The result feeds ValidateWindowsUpdateServiceUrls.
        /// </summary>
        private List<string> GetWindowsUpdateServiceUrls()
        {
            var serviceUrls = new List<string>();
            var serviceManagerType = Type.GetTypeFromProgID("Microsoft.Update.ServiceManager", throwOnError: false);
            if (serviceManagerType == null)
                return serviceUrls;

            dynamic serviceManager = Activator.CreateInstance(serviceManagerType);

            foreach (dynamic service in serviceManager.Services)
            {
                if (service.IsRegisteredWithAU && service.OffersWindowsUpdates)
                {
                    serviceUrls.Add(service.ServiceUrl);
                }
            }

            return serviceUrls;
        }
        /// <summary>
        /// The result object passed from the worker to the payload step. Both lists are always
        /// non-null in the responses built above.
        /// </summary>
        private class SystemUpdatesScriptResponse
        {
            public bool WindowsUpdatesActive;
            public int PendingUpdatesNumber;
            public string BuildNumber;
            public List<PendingUpdate> PendingUpdates;
            public List<InstalledUpdate> InstalledUpdates;
        }

        internal class Update
        {
            public string Title;
            public string KBArticleIDs;
            public string MsrcSeverity;
        }

        /// <summary>
        /// Holds either a real pending update or an error entry. An error entry has ErrorMessage
        /// set and may list UpdateServers.
        /// </summary>
        internal class PendingUpdate : Update
        {
            public int? DaysPending;

            /// <summary>
            /// Set in GetSystemUpdatesInfo for updates without KB IDs and used to compute
            /// SystemUpdated. It is excluded from JSON serialization.
            /// </summary>
            [JsonIgnore]
            public bool Driver;
            public string ErrorMessage;
            public string UpdateServers;
        }

        internal class InstalledUpdate
        {
            public string UpdateID;
            public string Title;
            public string Description;
            /// <summary>
            /// Stored already formatted as yyyy/MM/dd text rather than as a DateTime.
            /// </summary>
            public string Date;
            public string ClientApplicationID;
        }
    }
}
