/*
 * Reads and rewrites the agent's JSON settings file on top of BaseConfigurationManager. Every
 * write ends the same way: the file at ResultantAppSettingsFilePath is overwritten and then
 * ReloadConfiguration is called. SetValue patches a single property, while Set writes a whole
 * Config.Configuration object and serves the two cron setters and SetConfiguration.
 * SetConfiguration maps a ServiceConfigurationReceived notification onto a copy of the current
 * configuration and writes only when the result's JSON differs from the current one. ReadFile and
 * GetBackupAppSettingsFolderPath override base members that load the file into LastConfiguration
 * and choose a per-platform backup folder. Failures in the write methods are logged rather than
 * thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using TelviVia.Agent.Core.DependencyInjection;
using TelviVia.Agent.Core.Logging;
using TelviVia.Agent.Core.Services.Payload.Commands;
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using Config = TelviVia.Agent.Core.Configuration.Models;
using System.Linq;
using TelviVia.Agent.Core.Crosscutting;
using TelviVia.Agent.Core.Services.PlatformManager;

namespace TelviVia.Agent.Core.Configuration
{
    /// <summary>
    /// Keeps one piece of state of its own, HasUpdated. The settings themselves live in the file
    /// and in base-class members such as LastConfiguration and ResultantAppSettingsFilePath.
    /// </summary>
    public class ServiceConfigurationManager : BaseConfigurationManager, IServiceConfigurationManager
    {
        private readonly ILogger<ServiceConfigurationManager> _logger;
        private readonly IPlatformManager _platformManager;
        private readonly IKvStore _kvStore;

        /// <summary>
        /// The three dependencies come from Di.Get calls rather than constructor parameters, so the
        /// class has a parameterless constructor and all three fields are set before any other
        /// member runs.
        /// </summary>
        public ServiceConfigurationManager()
        {
            _logger = Di.Get<ILogger<ServiceConfigurationManager>>();
            _platformManager = Di.Get<IPlatformManager>();
            _kvStore = Di.Get<IKvStore>();
        }
        
        /// <summary>
        /// Configure assigns this from HasUpdateInfo. Because it is public and settable, other code
        /// may change it afterwards.
        /// </summary>
        public bool HasUpdated { get; set; }

        /// <summary>
        /// Picks the config folder from ExecutionMode, computes HasUpdated from that folder, and
        /// only then runs the base setup with the same supportBackupConfigurationFile flag.
        /// </summary>
        public override void Configure(bool supportBackupConfigurationFile = true)
        {
            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string appsettingsFileLocation;
            if (ExecutionMode.Equals("test", StringComparison.OrdinalIgnoreCase))
            {
                // "test" is matched in any letter case. Four ".." steps from the current directory
                // reach the unit-test project's Debug net6.0 output, so this path only resolves
                // when the process starts four levels below that project's parent folder.
                appsettingsFileLocation = Path.Combine(Directory.GetCurrentDirectory(),
                    "../../../../TelviVia.Agent.Core.Unit.Tests/bin/Debug/net6.0", "config");
            }
            else
            {
                // Outside test mode the folder is resolved from the executing assembly's own
                // location, not the current directory, so it does not depend on where the process
                // was started.
                appsettingsFileLocation = Path.Combine(assemblyFolder, "config");
            }

            // HasUpdateInfo is evaluated before base.Configure, so it sees the folder as it stood
            // before the base setup ran.
            HasUpdated = HasUpdateInfo(appsettingsFileLocation);

            base.Configure(supportBackupConfigurationFile);
        }

        /// <summary>
        /// Edits one property of the settings file as untyped JSON instead of going through the
        /// typed model, so properties the model does not know are kept in the rewrite. A key
        /// reaches at most one level down: "Ingestion:Endpoint" sets
        /// jsonObj["Ingestion"]["Endpoint"], "Language" sets a top-level property, and "a:b:c" uses
        /// only "a" and "b". Any failure before the write, such as a missing parent section, is
        /// logged and leaves the file unchanged.
        /// </summary>
        public void SetValue<TEntity>(string key, TEntity value)
        {
            try
            {
                // This is the same path that Set and ReadFile use, so all three operate on one
                // file.
                string json = File.ReadAllText(ResultantAppSettingsFilePath);
                dynamic jsonObj = JsonConvert.DeserializeObject(json);
                var actualKey = key.Split(":")[0];
                // A key that starts with ':' leaves actualKey empty. For example, ":x" falls to
                // the else branch and is stored as a top-level property literally named ":x".
                if (!string.IsNullOrEmpty(actualKey) && key.Contains(":"))
                {
                    var prop = key.Split(":")[1];
                    jsonObj[actualKey][prop] = value;
                }
                else
                {
                    jsonObj[key] = value;
                }

                string output = JsonConvert.SerializeObject(jsonObj, Formatting.Indented);
                File.WriteAllText(ResultantAppSettingsFilePath, output);
                // ReloadConfiguration runs only after WriteAllText returns; if the write throws,
                // control jumps to the catch blocks and no reload happens.
                ReloadConfiguration();
            }
            catch (ConfigurationErrorsException exception)
            {
                _logger.LogException(exception);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc);
            }
        }

        /// <summary>
        /// Changes only the FullPayload cron string and writes the rest of the configuration back
        /// unchanged through Set, whose boolean result is discarded here. If SchedulerConfiguration
        /// or a trigger section is null, the resulting NullReferenceException is caught and logged.
        /// </summary>
        public void SetFullCrontabSchedulerConfiguration(string fullPayloadCronStr)
        {
            try
            {
                var newConfig = JsonHelper.Clone(GetAll<Config.Configuration>());
                newConfig.SchedulerConfiguration.SchedulerTriggers.FullPayload.Cron = fullPayloadCronStr;
                Set(newConfig);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc);
            }
        }

        /// <summary>
        /// Same flow as SetFullCrontabSchedulerConfiguration, but for the LightPayload trigger;
        /// neither setter touches the other's cron value.
        /// </summary>
        public void SetLightCrontabSchedulerConfiguration(string lightPayloadCronStr)
        {
            try
            {
                var newConfig = JsonHelper.Clone(GetAll<Config.Configuration>());
                newConfig.SchedulerConfiguration.SchedulerTriggers.LightPayload.Cron = lightPayloadCronStr;
                Set(newConfig);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc);
            }
        }

        /// <summary>
        /// Returns false for any notification that is not a ServiceConfigurationReceived and
        /// whenever an exception is caught. Returns true when the mapped configuration equals the
        /// current one, in which case nothing is written, or when Set succeeds. Most received
        /// fields are nullable and copied only when present, so an absent value keeps the current
        /// setting. The service intervals, SendLogsToServer, Language, and the ingestion endpoint,
        /// tag, proxy and secure-mode values are always overwritten.
        /// </summary>
        public bool SetConfiguration(IServiceNotification configurationReceived)
        {
            if (configurationReceived is not ServiceConfigurationReceived conf)
            {
                return false;
            }

            try
            {
                var sendLogsToServer = conf.SendLogsToServer;
                var startModeInterval = conf.StartModeInterval;
                // StartModeInterval has a floor of 10: a received 3 becomes 10, while 10 or 45
                // pass through unchanged.
                if (startModeInterval < 10)
                {
                    startModeInterval = 10;
                }
                
                var ignoreScEventsInterval = conf.IgnoreScEventsInterval;
                var intervalBetweenUserSessionEvents = conf.IntervalBetweenUserSessionEvents;
                // Every '/' is removed, so "host.local/" is stored as "host.local". A null
                // IngestionEndpoint throws here, and the method logs it and returns false.
                var endpoint = conf.IngestionEndpoint.Replace("/", string.Empty);
                var opencloudtag = conf.IngestionTag;
                var secureMode = conf.IngestionSecureMode;
                var proxyUrl = conf.ProxyUrl;
                var proxyUsername = conf.ProxyUsername;
                var proxyPassword = conf.ProxyPassword;
                // Only an empty string falls back to "en"; any other received value is stored as
                // it is.
                var lang = conf.Language != string.Empty ? conf.Language : "en";
                var osQueries = conf.OsQueries;
                // Two separate clones are taken so that actualConfig stays an untouched baseline
                // for the final comparison, while newConfig receives all the changes below.
                var actualConfig = JsonHelper.Clone(GetAll<Config.Configuration>());
                
                var newConfig = JsonHelper.Clone(GetAll<Config.Configuration>());

                newConfig.ServiceConfiguration.IntervalBetweenUserSessionEvents = intervalBetweenUserSessionEvents;
                newConfig.ServiceConfiguration.IgnoreScEventsInterval = ignoreScEventsInterval;
                newConfig.ServiceConfiguration.StartModeInterval = startModeInterval;
                newConfig.ServiceConfiguration.SendLogsToServer = sendLogsToServer;
                newConfig.ServiceConfiguration.Language = lang;
                if (conf.FirewallEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.FirewallEventEnabled = conf.FirewallEventEnabled.Value;
                }

                if (conf.NetworkEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.NetworkEventEnabled = conf.NetworkEventEnabled.Value;
                }

                if (conf.SessionEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.SessionEventEnabled = conf.SessionEventEnabled.Value;
                }

                if (conf.ProductEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.ProductEventEnabled = conf.ProductEventEnabled.Value;
                }

                if (conf.SecurityCenterEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.SecurityCenterEventEnabled = conf.SecurityCenterEventEnabled.Value;
                }

                if (conf.CloseEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.CloseEventEnabled = conf.CloseEventEnabled.Value;
                }

                if (conf.UninstallEventEnabled.HasValue)
                {
                    newConfig.ServiceConfiguration.UninstallEventEnabled = conf.UninstallEventEnabled.Value;
                }

                if (conf.WindowsNetworkEventDelay != null)
                {
                    newConfig.ServiceConfiguration.WindowsNetworkEventTriggerPayloadAfterChangeDetectionDelayInSeconds = conf.WindowsNetworkEventDelay.Value;
                }  
                
                if (conf.ProfileId != null)
                {
                    newConfig.ServiceConfiguration.ProfileId = conf.ProfileId;
                }
                
                newConfig.IngestionConfiguration.Endpoint = endpoint;
                newConfig.IngestionConfiguration.TelrevoTag = opencloudtag;
                newConfig.IngestionConfiguration.ProxyUsername = proxyUsername;
                newConfig.IngestionConfiguration.ProxyPassword = proxyPassword;
                newConfig.IngestionConfiguration.ProxyUrl = proxyUrl;
                newConfig.IngestionConfiguration.SecureMode = secureMode;

                if (conf.RetryIntervalTimeoutInSeconds != null)
                {
                    newConfig.IngestionConfiguration.RetryIntervalSecondsTimeout = conf.RetryIntervalTimeoutInSeconds.Value;
                }
                
                if (conf.MaxFailedPayloadRetries.HasValue)
                {
                    newConfig.IngestionConfiguration.MaximumFailedPayloadRetries = conf.MaxFailedPayloadRetries.Value;
                }

                if (conf.ClientConnectionTimeoutInSeconds.HasValue)
                {
                    newConfig.IngestionConfiguration.ClientConnectionTimeoutInSeconds = conf.ClientConnectionTimeoutInSeconds.Value;
                }
                
                if (conf.RetryNetworkResolutionTimeoutInSeconds.HasValue)
                {
                    newConfig.IngestionConfiguration.RetryNetworkResolutionSecondsTimeout = conf.RetryNetworkResolutionTimeoutInSeconds.Value;
                }
                
                if (conf.MaxNetworkResolutionRetries.HasValue)
                {
                    newConfig.IngestionConfiguration.MaximumNetworkResolutionRetries = conf.MaxNetworkResolutionRetries.Value;
                }

                if (conf.PayloadSendTimeoutInSeconds.HasValue)
                {
                    newConfig.IngestionConfiguration.PayloadSendTimeoutInSeconds = conf.PayloadSendTimeoutInSeconds.Value;
                }
                        
                // Scheduler intervals are applied only when positive; 0 or a negative number
                // leaves the current IntervalInSeconds in place.
                var lightPayloadCronInterval = conf.LightPayloadCronInterval;
                if (lightPayloadCronInterval > 0)
                {
                    newConfig.SchedulerConfiguration.SchedulerTriggers.LightPayload.IntervalInSeconds = lightPayloadCronInterval;
                }

                var fullPayloadCronInterval = conf.FullPayloadCronInterval;
                if (fullPayloadCronInterval > 0)
                {
                    newConfig.SchedulerConfiguration.SchedulerTriggers.FullPayload.IntervalInSeconds = fullPayloadCronInterval;
                }
                
                // A null list leaves the queries untouched, an empty list removes only the entries
                // flagged Custom, and a non-empty list replaces the whole list.
                if (osQueries != null)
                {
                    if(osQueries.Any()){
                    
                        foreach(var osQuery in osQueries)
                        {
                            // An incoming query is flagged Custom when its Entity is absent from
                            // the current queries or matches a current Custom entry. Example:
                            // current [A, B(custom)] and incoming [A, B, C] give B and C flagged
                            // Custom, while A keeps whatever flag it arrived with, since this loop
                            // only ever sets true.
                            if(!newConfig.OsQueryConfiguration.Queries.Any(x=>x.Entity.Equals(osQuery.Entity)) || 
                             newConfig.OsQueryConfiguration.Queries.Exists(x=>x.Entity.Equals(osQuery.Entity) && x.Custom))
                            {
                                osQuery.Custom = true;
                            }
                        }

                        // The received list object itself becomes the configuration's list, so the
                        // Custom flags set in the loop are what gets written.
                        newConfig.OsQueryConfiguration.Queries = osQueries;
                    }
                    else
                    {
                        newConfig.OsQueryConfiguration.Queries.RemoveAll(x=>x.Custom);
                    }                   
                }
               
                var netRenMaxResolTimeOnSusp = conf.NetRenewalMaxServerResolutionTimeoutOnSuspension;
                if (netRenMaxResolTimeOnSusp.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration
                            .MaximumServerResolutionRetries =
                        netRenMaxResolTimeOnSusp.Value;
                }

                // This block and the MaximumIpRenewalAttemptsIfServerIsStillNotAvailable block
                // further down write the same property; when both values arrive, the later one
                // wins.
                var netRenMaxAttemptsServerNotAvailable = conf.NetRenewalMaxAttemptsServerNotAvailable;
                if (netRenMaxAttemptsServerNotAvailable.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable =
                        netRenMaxAttemptsServerNotAvailable.Value;
                }

                // Writes the same property as the
                // DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds block further
                // down; if both are present, that later value is what gets saved.
                var netRenDelayCheckServerStatus = conf.NetRenewalDelayBeforeCheckServerStatus;
                if (netRenDelayCheckServerStatus.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration
                        .DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds =
                        netRenDelayCheckServerStatus.Value;
                }

                var netRenInitialDelayOnPayloadReq = conf.NetRenewalInitialDelayOnPayloadRequest;
                if (netRenInitialDelayOnPayloadReq.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.PayloadNetworkRenewalConfiguration.InitialDelayInMilliseconds =
                        netRenInitialDelayOnPayloadReq.Value;
                }

                var netRenIpReleaseExecTimeout = conf.NetRenewalIpReleaseExecutionTimeout;
                if (netRenIpReleaseExecTimeout.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.IpReleaseCommandExecutionTimeoutInSeconds =
                        netRenIpReleaseExecTimeout.Value;
                }

                var netRenIpRenewExecTimeout = conf.NetRenewalIpRenewExecutionTimeout;
                if (netRenIpRenewExecTimeout.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.IpRenewCommandExecutionTimeoutInSeconds =
                        netRenIpRenewExecTimeout.Value;
                }

                var netRenEnabled = conf.NetRenewalEnabled;
                if (netRenEnabled.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.Enabled = netRenEnabled.Value;
                }

                var netRenNetworkCheckOnSuspension = conf.NetRenewalIntervalBetweenChecksOnSuspension;
                if (netRenNetworkCheckOnSuspension.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.SuspensionNetworkRenewalConfiguration
                            .IntervalBetweenServerStatusCheckInMilliseconds =
                        netRenNetworkCheckOnSuspension.Value;
                }

                var netRenNetworkCheckOnPayloadReq = conf.NetRenewalIntervalBetweenChecksOnPayloadRequest;
                if (netRenNetworkCheckOnPayloadReq.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.PayloadNetworkRenewalConfiguration
                            .IntervalBetweenServerStatusCheckInMilliseconds =
                        netRenNetworkCheckOnPayloadReq.Value;
                }

                var netRenMaxResolTimeOnPayloadReq = conf.NetRenewalMaxResolutionTimeoutOnPayloadRequest;
                if (netRenMaxResolTimeOnPayloadReq.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.PayloadNetworkRenewalConfiguration
                            .MaximumServerResolutionTimeoutInMilliseconds = netRenMaxResolTimeOnPayloadReq.Value;
                }

                var netRenMaxIpRenewAttempts = conf.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable;
                if (netRenMaxIpRenewAttempts.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.MaximumIpRenewalAttemptsIfServerIsStillNotAvailable =
                        netRenMaxIpRenewAttempts.Value;
                }

                var netRenDelayBeforeCheckAfterIpRenewExec =
                    conf.DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds;
                if (netRenDelayBeforeCheckAfterIpRenewExec.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration
                        .DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds =
                        netRenDelayBeforeCheckAfterIpRenewExec.Value;
                }

                var netRenNetworkRenClientTimeout = conf.NetRenewalClientTimeout;
                if (netRenNetworkRenClientTimeout.HasValue)
                {
                    newConfig.NetworkRenewalConfiguration.ClientConnectionTimeoutInSeconds = netRenNetworkRenClientTimeout.Value;
                }

                // The two NetRenewal CheckDeviceOnSuspension values are written into
                // DevicePowerHeartBeatConfiguration, not NetworkRenewalConfiguration.
                var netRenWatchDogIntervalOnSuspension = conf.NetRenewalIntervalCheckDeviceOnSuspension;
                if (netRenWatchDogIntervalOnSuspension.HasValue)
                {
                    newConfig.DevicePowerHeartBeatConfiguration.WatchDogIntervalInSeconds =
                        netRenWatchDogIntervalOnSuspension.Value;
                }

                var netRenWatchDogTimeoutOnSuspension = conf.NetRenewalTimeoutCheckDeviceOnSuspension;
                if (netRenWatchDogTimeoutOnSuspension.HasValue)
                {
                    newConfig.DevicePowerHeartBeatConfiguration.WatchDogTimeoutInSeconds =
                        netRenWatchDogTimeoutOnSuspension.Value;
                }

                // LocalProxyEnabled and LocalProxyForce arrive as numbers: 0 maps to false, and
                // any other value, such as 1 or 2, maps to true.
                if (conf.LocalProxyEnabled.HasValue)
                {
                    newConfig.LocalProxyConfiguration.LocalProxyEnabled = conf.LocalProxyEnabled.Value != 0;
                }

                if (conf.LocalProxyForce.HasValue)
                {
                    newConfig.LocalProxyConfiguration.LocalProxyForce = conf.LocalProxyForce.Value != 0;
                }

                if (conf.LocalProxyIp != null)
                {
                    newConfig.LocalProxyConfiguration.LocalProxyIp = conf.LocalProxyIp;
                }

                if (conf.LocalProxyPort.HasValue)
                {
                    newConfig.LocalProxyConfiguration.LocalProxyPort = conf.LocalProxyPort.Value;
                }

                if (conf.LocalProxyExceptions != null)
                {
                    newConfig.LocalProxyConfiguration.LocalProxyExceptions = conf.LocalProxyExceptions;
                }

                if (conf.SystemUpdatesEnabled.HasValue)
                {
                    newConfig.SystemUpdatesConfiguration.Enabled = conf.SystemUpdatesEnabled.Value;
                }

                if (conf.SystemUpdatesCheckUrlTimeoutInSeconds.HasValue)
                {
                    newConfig.SystemUpdatesConfiguration.WindowsUpdateServersRequestTimeoutInSeconds =
                        conf.SystemUpdatesCheckUrlTimeoutInSeconds.Value;
                }

                if (conf.SystemUpdatesScriptExecutionTimeoutInSeconds.HasValue)
                {
                    newConfig.SystemUpdatesConfiguration.ScriptExecutorTimeoutInSeconds =
                        conf.SystemUpdatesScriptExecutionTimeoutInSeconds.Value;
                }

                // Comparing the serialized JSON of both objects catches a change in any property
                // without a field-by-field check. When nothing differs, the file is not rewritten
                // and the call still reports success.
                if (JsonConvert.SerializeObject(newConfig).Equals(JsonConvert.SerializeObject(actualConfig)))
                {
                    return true;
                }
                
                return Set(newConfig);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc);
            }

            return false;
        }

        /// <summary>
        /// Serializes the whole object and overwrites the settings file, then reloads. Errors are
        /// logged and swallowed; the result tells whether the write succeeded.
        /// </summary>
        protected bool Set<TEntity>(TEntity value)
        {
            // Because the whole serialized value replaces the file's content, any property in the
            // file that TEntity does not carry is dropped, unlike SetValue, which edits in place.
            // When the write throws, ReloadConfiguration is skipped and false is returned.
            try
            {
                string output = JsonConvert.SerializeObject(value, Formatting.Indented);

                File.WriteAllText(ResultantAppSettingsFilePath, output);
                ReloadConfiguration();
                return true;
            }
            catch (ConfigurationErrorsException exception)
            {
                _logger.LogException(exception);
            }
            catch (Exception exc)
            {
                _logger.LogException(exc);
            }

            return false;
        }

        protected override void ReadFile()
        {
            // Nothing is caught here, so a missing file or invalid JSON propagates to the caller
            // and LastConfiguration keeps its previous value.
            var currentText = File.ReadAllText(ResultantAppSettingsFilePath);
            LastConfiguration = JsonConvert.DeserializeObject<Config.Configuration>(currentText);
        }

        protected override string GetBackupAppSettingsFolderPath()
        {
            string path = string.Empty;

            // Windows is checked first and reuses GetAppSettingsPath(). macOS and Linux share one
            // fixed folder under /tmp, and any other platform gets an empty string.
            if (_platformManager.IsWindows())
            {
                path = GetAppSettingsPath();
            }
            else if (_platformManager.IsMacOs() || _platformManager.IsLinux())
            {
                path = "/tmp/telrevoagentbkp/service";
            }

            return path;
        }
    }
}
