/*
 * Bulk configuration message tagged ServiceConfigurationReceived. It bundles session event timing,
 * ingestion and proxy settings, osquery queries, scheduler intervals, event switches, retry and
 * network renewal settings, local proxy settings and system update settings. When a sender leaves
 * them out, the non-nullable fields read as zero, false or null. The int? and bool? fields stay
 * null instead, so a receiver can tell an omitted value from an explicit zero or false.
 */
using TelviVia.Agent.Core.Configuration.Models;
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class ServiceConfigurationReceived : ServiceNotificationBase
    {
        public override ServiceNotificationEnum ServiceNotificationType { get; set; } = ServiceNotificationEnum.ServiceConfigurationReceived;
        public int IntervalBetweenUserSessionEvents { get; set; }
        public int IgnoreScEventsInterval { get; set; }
        public int StartModeInterval { get; set; }
        public bool SendLogsToServer { get; set; }
        public string Language { get; set; }

        /* Ingestion tags */
        public string IngestionIp { get; set; }
        /// <summary>
        /// Ingestion endpoint, tag, secure-mode switch and proxy credentials, all as sent by the
        /// server.
        /// </summary>
        public string IngestionEndpoint { get; set; }
        public string IngestionTag { get; set; }
        public bool IngestionSecureMode { get; set; }
        public string ProxyUrl { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }

        /// <summary>
        /// osquery queries delivered with the configuration.
        /// </summary>
        public List<OsQueryQuery> OsQueries { get; set; }

        /// <summary>
        /// Same pair of intervals as in SchedulerConfigurationReceived.
        /// </summary>
        public int FullPayloadCronInterval { get; set; }
        public int LightPayloadCronInterval { get; set; }

        /// <summary>
        /// Same seven nullable switches as in EventsConfigurationReceived.
        /// </summary>
        public bool? FirewallEventEnabled { get; set; }
        public bool? NetworkEventEnabled { get; set; }
        public bool? SessionEventEnabled { get; set; }
        public bool? ProductEventEnabled { get; set; }
        public bool? SecurityCenterEventEnabled { get; set; }
        public bool? CloseEventEnabled { get; set; }
        public bool? UninstallEventEnabled { get; set; }

        /// <summary>
        /// Retry settings for failed payloads; a unit appears only where a name ends in InSeconds
        /// or InMilliseconds.
        /// </summary>
        public int? RetryIntervalTimeoutInSeconds { get; set; }
        public int? MaxFailedPayloadRetries { get; set; }

        /* Communications */
        public int? ClientConnectionTimeoutInSeconds { get; set; }
        public int? PayloadSendTimeoutInSeconds { get; set; }
        public int? RetryNetworkResolutionTimeoutInSeconds { get; set; }
        public int? MaxNetworkResolutionRetries { get; set; }
        public int? MaximumIpRenewalAttemptsIfServerIsStillNotAvailable { get; set; }
        public int? DelayBeforeCheckServerStatusAfterIpRenewExecutionInMilliseconds { get; set; }

        /// <summary>
        /// Network renewal settings; all are nullable and none of these names states a unit.
        /// </summary>
        public int? NetRenewalInitialDelayOnPayloadRequest { get; set; }
        public int? NetRenewalIpReleaseExecutionTimeout { get; set; }
        public int? NetRenewalIpRenewExecutionTimeout { get; set; }
        public bool? NetRenewalEnabled { get; set; }
        public int? NetRenewalIntervalBetweenChecksOnSuspension { get; set; }
        public int? NetRenewalIntervalBetweenChecksOnPayloadRequest { get; set; }
        public int? NetRenewalMaxResolutionTimeoutOnPayloadRequest { get; set; }
        public int? NetRenewalMaxServerResolutionTimeoutOnSuspension { get; set; }
        public int? NetRenewalMaxAttemptsServerNotAvailable { get; set; }
        public int? NetRenewalDelayBeforeCheckServerStatus { get; set; }
        public int? NetRenewalClientTimeout { get; set; }
        public int? WindowsNetworkEventDelay { get; set; }
        public int? NetRenewalIntervalCheckDeviceOnSuspension { get; set; }
        public int? NetRenewalTimeoutCheckDeviceOnSuspension { get; set; }

        public string ProfileId { get; set; }

        /* Local Proxy Config */
        public int? LocalProxyEnabled { get; set; }
        /// <summary>
        /// The local proxy enabled and force switches are typed int? rather than bool?, so they
        /// carry numbers.
        /// </summary>
        public int? LocalProxyForce { get; set; }
        public string LocalProxyIp { get; set; }
        public int? LocalProxyPort { get; set; }
        public string LocalProxyExceptions { get; set; }

        /// <summary>
        /// System update settings; by their names, the two timeouts are in seconds.
        /// </summary>
        public bool? SystemUpdatesEnabled { get; set; }
        public string SystemUpdatesCheckUrl { get; set; }
        public int? SystemUpdatesCheckUrlTimeoutInSeconds { get; set; }
        public int? SystemUpdatesScriptExecutionTimeoutInSeconds { get; set; }
    }
}
